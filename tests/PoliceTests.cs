/*
 * Tests the police side of the mod: a killing that brings a police call, repeated knockouts of an
 * officer that make them an opp, a bribe offer at arrest, and a grudging officer's visit that ends
 * in a search. PolicePressure and BribeChance are set before the save loads, which fixes how the
 * police behave in each run. Results are read from the printed log, the screen text and the
 * engine's state.
 */
using System.Text.RegularExpressions;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Schedule1Opps.Core;
using Xunit;

namespace Schedule1Opps.Tests;

/// <summary>The police: aftermath, bribes at the cuffs and visits.</summary>
public class PoliceTests
{
    [Fact]
    public void Two_knockouts_make_an_officer_an_opp_and_a_killing_brings_a_police_call()
    {
        using var game = new Game();
        game.Run("set PolicePressure 5", "save slot_1", "day 3", "player at=0,0", "officer o1 Bailey at=5,0",
            "customer c1 Kyle Cooley at=3,3", "wait 2");
        string call = game.Run("attack c1", "kill c1", "wait 1");
        Assert.Contains("[police] called on Player for DeadlyAssault", call);

        game.Run("attack o1", "knockout o1", "revive o1", "wait 1");
        // A single knockout and revive leaves the officer at rank 0; the toast only comes after
        // the second round, so two are needed.
        Assert.Equal(0, Game.Engine.State.Find("o1").Rank);
        string log = game.Run("attack o1", "knockout o1", "revive o1", "wait 1");
        Assert.Contains("[toast] They noticed | Officer Bailey has it in for you.", log);
        // The officer is listed under THE BADGE on the page opened by tap OPPS 2.
        Assert.Contains("THE BADGE", game.Run("phone", "wait 1", "tap OPPS", "wait 0.5", "tap OPPS 2", "screen"));
    }

    [Fact]
    public void A_bribe_paid_at_the_cuffs_ends_the_pursuit_and_a_refusal_lets_the_arrest_finish()
    {
        using var game = new Game();
        game.Run("set BribeChance 100", "save slot_1", "day 3", "cash 2000", "player at=0,0", "officer o1 Reyes at=4,0", "wait 2");
        string offer = game.Run("arrest o1", "wait 4", "screen");
        // The price is read from the offer text so the cash check can follow it: a $300 demand
        // taken from 2000 would leave 1700.
        var price = Regex.Match(offer, @"REYES WANTS \$(\d+) TO LOOK AWAY");
        Assert.True(price.Success, offer);
        Assert.Contains("[Y] PAY", offer);
        game.Run("key Y", "wait 5");
        // The tolerance of 1 allows for float rounding in the balance.
        Assert.Equal(2000f - float.Parse(price.Groups[1].Value), MoneyManager.Instance.cashBalance, 1);
        Assert.Equal(PlayerCrimeData.EPursuitLevel.None, Player.Local.CrimeData.CurrentPursuitLevel);
        Assert.False(Player.Local.IsArrested);
        Assert.Equal(1, Game.Engine.State.Stats.BribesPaid);

        // Having paid once does not stop a second offer; refusing with N lets the arrest finish
        // within 6 units.
        Assert.Contains("REYES WANTS", game.Run("arrest o1", "wait 4", "screen"));
        Assert.Contains("[arrest] Player was arrested", game.Run("key N", "wait 6"));
    }

    [Fact]
    public void A_due_officer_with_a_grudge_walks_up_and_searches_and_contraband_makes_him_offer()
    {
        using var game = new Game();
        // With BribeChance at 0, the offer expected later has to come from the contraband found in
        // the search and not from the chance setting.
        game.Run("set PolicePressure 0", "set BribeChance 0", "save slot_1", "day 3", "cash 2000", "player at=0,0",
            "officer o1 Bailey at=15,0", "wait 2", "attack o1", "knockout o1", "revive o1", "attack o1", "knockout o1", "revive o1",
            "wait 1", "contraband on");
        // Jumping straight to the officer's NextMoveDay makes the visit due; 30 units of waiting
        // leave time to walk over from 15,0.
        string log = game.Run("day " + Game.Engine.State.Find("o1").NextMoveDay, "wait 30");
        Assert.Contains("[say] Bailey: I need a word. Empty your pockets.", log);
        Assert.Contains("[search] Bailey is searching you", log);
        Assert.Contains("Bailey offered to look away", log);
    }
}
