/*
 * Demand tests set up one opp with PersonalDemands off, so demands come on the phone instead of a
 * visit. Each test then jumps to the opp's move day and answers through the phone screen. They
 * check how paying, refusing, missing the deadline, gifting and cutting loose change the game's
 * cash, the engine's notoriety and the opp's record.
 */
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Schedule1Opps.Core;
using Xunit;

namespace Schedule1Opps.Tests;

/// <summary>Days passing, opps demanding and the player answering, with personal visits off.</summary>
public class DemandTests
{
    /// <summary>
    /// Returns a Game the caller must dispose of. c1 becomes an opp from the 0-of-2 deal, c2 stays
    /// a customer, and c1's vendetta is forced to Interest so the refusal test can check the bump.
    /// </summary>
    private static Game OppOnTheBooks()
    {
        var game = new Game();
        game.Run("set PersonalDemands false", "save slot_1", "day 3", "cash 1000", "customer c1 Kyle Cooley rel=2",
            "customer c2 Jess Ray rel=2", "wait 2", "deal c1 units=0/2", "wait 1");
        Game.Engine.State.Find("c1").Vendetta = VendettaKind.Interest;
        return game;
    }

    [Fact]
    public void A_due_demand_opens_and_paying_it_takes_the_tribute_from_the_game()
    {
        using var game = OppOnTheBooks();
        var kyle = Game.Engine.State.Find("c1");
        string demand = game.Run("day " + kyle.NextMoveDay, "wait 2", "screen");
        Assert.Contains("[toast] They came to collect", demand);
        Assert.Contains("A DEMAND", demand);
        Assert.Contains("[Refuse]", demand);
        // The deadline falls two days after the move day.
        Assert.Contains("Deadline: Day " + (kyle.NextMoveDay + 2), demand);
        float tribute = Game.Engine.PendingEncounter.Options[0].Cost;
        float relationship = kyle.Profile.Relationship;
        float heat = Game.Engine.Notoriety;

        string result = game.Run("tap Pay", "wait 2", "screen");
        Assert.Contains("RESULT", result);
        Assert.Equal(1000f - tribute, MoneyManager.Instance.cashBalance, 1);
        // Paying lowers notoriety by 4 and raises the relationship.
        Assert.Equal(heat - 4f, Game.Engine.Notoriety, 2);
        Assert.True(Game.Engine.State.Find("c1").Profile.Relationship > relationship);
        Assert.Equal(1, Game.Engine.State.Stats.EncountersResolved);
    }

    [Fact]
    public void The_pay_option_follows_the_cash_carried_when_the_demand_is_shown()
    {
        using var game = OppOnTheBooks();
        // The options are fixed when the demand is drawn. With $10 carried the Pay button is left
        // out, so tapping Pay only prints that there is no such button.
        string shown = game.Run("cash 10", "day " + Game.Engine.State.Find("c1").NextMoveDay, "wait 2", "screen", "tap Pay");
        Assert.Contains("You carry only $10.", shown);
        Assert.Contains("no button \"Pay\"", shown);
        float tribute = Game.Engine.PendingEncounter.Options[0].Cost;

        // Reopening the phone with 5000 carried draws Pay again. Dropping to 10 before tapping it
        // must refuse with Not enough cash, leaving the demand open and the cash untouched.
        game.Run("cash 5000", "phone close", "phone", "wait 1", "tap OPPS", "wait 0.5");
        Assert.Contains("Not enough cash", game.Run("cash 10", "tap Pay", "wait 1", "screen"));
        Assert.NotNull(Game.Engine.PendingEncounter);
        Assert.Equal(10f, MoneyManager.Instance.cashBalance, 1);

        // Back at 5000, paying goes through and takes exactly the tribute.
        game.Run("cash 5000", "tap RULES", "tap Pay", "wait 1");
        Assert.Null(Game.Engine.PendingEncounter);
        Assert.Equal(5000f - tribute, MoneyManager.Instance.cashBalance, 1);
    }

    [Fact]
    public void A_refusal_adds_three_heat_and_a_missed_deadline_five_with_an_expired_line()
    {
        using var game = OppOnTheBooks();
        var kyle = Game.Engine.State.Find("c1");
        game.Run("day " + kyle.NextMoveDay, "wait 2");
        float heat = Game.Engine.Notoriety;
        game.Run("tap Refuse", "wait 1", "tap CONTINUE");
        Assert.Equal(heat + 3f, Game.Engine.Notoriety, 2);
        Assert.Equal(Game.Engine.Balance.InterestRate, kyle.TributeBump, 3); // the Interest vendetta

        heat = Game.Engine.Notoriety;
        // kyle.NextMoveDay is read after the refusal, so this jumps to the next move, not the
        // refused one.
        string log = game.Run("day " + kyle.NextMoveDay, "wait 1");
        int deadline = Game.Engine.PendingEncounter.ExpiresDay;
        // One day past the deadline, the unanswered demand expires.
        log = game.Run("day " + (deadline + 1), "wait 1");
        Assert.Contains("[expired] Kyle Cooley's demand ran past Day " + deadline, log);
        Assert.Equal(heat + 5f + 4f, Game.Engine.Notoriety, 2); // the second strike also raises the rank: 4 more
    }

    [Fact]
    public void Gifts_take_their_amount_and_pacify_and_cutting_loose_takes_two_taps()
    {
        using var game = OppOnTheBooks();
        game.Run("deal c2 units=0/2", "wait 1", "phone", "wait 1", "tap OPPS", "wait 0.5", "tap OPPS 2");
        string pacified = Game.Engine.Opps()[0].Id; // the first card, whose gift button is tapped
        float tribute = Game.Engine.TributeFor(Game.Engine.State.Find(pacified));
        // Half the tribute, at least 50, rounded to the nearest 5. A tribute of 233 gives 116.5,
        // which is 23.3 fives and so 115; a tribute of 80 gives 40, raised to 50. Math.Round sends
        // halves to even, so 112.5 gives 110.
        float half = (float)System.Math.Round(System.Math.Max(50f, tribute * 0.5f) / 5f) * 5f;
        // The gift button's label must match Text.Money of that amount exactly.
        game.Run("tap Gift " + Text.Money(half), "wait 0.5", "tap CONTINUE", "tap OPPS 2");
        Assert.Equal(1000f - half, MoneyManager.Instance.cashBalance, 1);
        Assert.Equal(OppStatus.Pacified, Game.Engine.State.Find(pacified).Status);

        string other = pacified == "c1" ? "c2" : "c1";
        float heat = Game.Engine.Notoriety;
        // The first tap only asks. The opp stays Active until the confirming tap turns it and
        // lowers notoriety by 3.
        game.Run("tap CUT LOOSE");
        Assert.Equal(OppStatus.Active, Game.Engine.State.Find(other).Status);
        game.Run("tap CONFIRM CUT LOOSE");
        Assert.Equal(OppStatus.Turned, Game.Engine.State.Find(other).Status);
        Assert.Equal(heat - 3f, Game.Engine.Notoriety, 2);
    }
}
