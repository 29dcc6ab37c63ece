/*
 * Checks robbery at gunpoint: holding a loaded pistol on a nearby customer long enough takes part
 * of their cash, and each blocking case takes nothing. Armed builds the shared scene: a player
 * with $100, one customer close at 2,0 and one farther away at 9,0, both holding $400, and a
 * registered pistol. Each test then equips and aims through host commands and reads the cash on
 * both sides.
 */
using Il2CppScheduleOne.Money;
using Schedule1Opps.Core;
using Xunit;

namespace Schedule1Opps.Tests;

/// <summary>Robbery at gunpoint, through Robbery.Tick as OppsMod runs it each frame.</summary>
public class RobberyTests
{
    private static Game Armed()
    {
        // The caller owns the returned Game and must dispose it, as each test does with using.
        var game = new Game();
        game.Run("set PolicePressure 0", "save slot_1", "day 3", "cash 100", "player at=0,0",
            "customer c1 Kyle Cooley rel=3 at=2,0 cash=400", "customer c2 Jess Ray rel=3 at=9,0 cash=400",
            "weapon pistol M1911 ranged", "wait 2");
        return game;
    }

    [Fact]
    public void A_loaded_gun_held_on_a_customer_takes_their_cash()
    {
        using var game = Armed();
        string hold = game.Run("equip pistol ammo=8", "aim c1", "wait 0.6", "screen");
        // After 0.6 units of aim the prompt asks the player to keep holding; the robbery lands
        // within the next unit.
        Assert.Contains("HOLD IT ON KYLE COOLEY", hold);
        string log = game.Run("wait 1");
        // Out of $400 the customer keeps $100, so $300 moves and the player's 100 becomes 400.
        Assert.Contains("[toast] Robbed at gunpoint | You robbed Kyle Cooley of $300.", log);
        Assert.Equal(100f, Game.Npc("c1").Inventory.GetCashAmount(), 1);
        Assert.Equal(400f, MoneyManager.Instance.cashBalance, 1);
        Assert.Equal(GrudgeKind.Robbed, Game.Engine.State.Find("c1").DominantGrudge().Kind);

        // Lowering the gun and aiming again on the same day must not rob a second time.
        game.Run("aim none", "wait 0.5", "aim c1", "wait 3");
        Assert.Equal(100f, Game.Npc("c1").Inventory.GetCashAmount(), 1); // once per NPC per day
    }

    [Fact]
    public void An_empty_gun_a_far_target_or_the_open_ledger_take_nothing()
    {
        using var game = Armed();
        // Each run here has one thing that blocks the robbery: no ammo, then the far customer,
        // then the ledger page open while aiming.
        game.Run("equip pistol ammo=0", "aim c1", "wait 3");
        game.Run("equip pistol ammo=8", "aim c2", "wait 3");
        game.Run("phone", "wait 1", "tap OPPS", "aim c1", "wait 3");
        Assert.Equal(400f, Game.Npc("c1").Inventory.GetCashAmount(), 1);
        Assert.Equal(400f, Game.Npc("c2").Inventory.GetCashAmount(), 1);
        Assert.Equal(100f, MoneyManager.Instance.cashBalance, 1);
    }

    [Fact]
    public void A_second_robbery_of_an_opp_raises_their_rank()
    {
        using var game = Armed();
        game.Run("deal c1 units=0/2", "wait 1");
        // The short deal already made the customer a rank 1 opp; a robbery on day 3 and another on
        // day 4, after the daily limit resets, count as two and lift the rank to 2.
        Assert.Equal(1, Game.Engine.State.Find("c1").Rank);
        game.Run("equip pistol ammo=8", "aim c1", "wait 2", "aim none", "day 4", "wait 1", "aim c1", "wait 2");
        Assert.Equal(2, Game.Engine.State.Find("c1").Rank);
        Assert.Equal(2, Game.Engine.State.Stats.Robberies);
    }
}
