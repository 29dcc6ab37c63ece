/*
 * Checks that opps are armed from the weapons registered with the host: with OppsCarryWeapons on,
 * a rank 1 opp gets the bat both in hand and in inventory, and a rank 5 opp gets the rifle; with
 * it off, nobody is armed. WithWeapons registers four weapons at rising prices and makes one
 * customer an opp through a short deal.
 */
using Il2CppScheduleOne.NPCs;
using Schedule1Opps.Core;
using Xunit;

namespace Schedule1Opps.Tests;

/// <summary>Opps carrying weapons from the game's item registry, through OppWeapons.Tick each frame.</summary>
public class WeaponTests
{
    private static Game WithWeapons(bool carry)
    {
        var game = new Game();
        game.Run("set OppsCarryWeapons " + carry, "save slot_1", "day 3", "customer c1 Kyle Cooley rel=3",
            "weapon bat Baseball Bat melee price=20", "weapon knife Knife melee price=40",
            "weapon pistol M1911 ranged price=500", "weapon rifle Rifle ranged price=2000", "wait 2", "deal c1 units=0/2");
        return game;
    }

    [Fact]
    public void An_opp_is_armed_in_hand_and_inventory_and_a_higher_rank_draws_stronger()
    {
        using var game = WithWeapons(true);
        string log = game.Run("wait 4");
        Assert.Contains("[weapons] Kyle Cooley is carrying a Baseball Bat (rank 1).", log);
        NPC npc = Game.Npc("c1");
        // The weapon shows up both as the first equipped item and in one of the inventory slots,
        // so both places are checked.
        Assert.Equal("bat", npc._networkedEquipper._allEquippedItems[0].ItemInstance.Definition.ID);
        bool inInventory = false;
        foreach (var slot in npc.Inventory.ItemSlots) inInventory |= slot.ItemInstance != null && slot.ItemInstance.Definition.ID == "bat";
        Assert.True(inInventory);
        Assert.Contains("Carrying: Baseball Bat", game.Run("phone", "wait 1", "tap OPPS", "wait 0.5", "tap OPPS 1", "screen"));

        // The rank is raised directly on the record; within four units the opp is rearmed with the
        // rifle, the highest-priced weapon registered.
        Game.Engine.State.Find("c1").Rank = 5;
        Assert.Contains("is carrying a Rifle (rank 5)", game.Run("phone close", "wait 4"));
    }

    [Fact]
    public void With_weapons_off_nobody_is_armed()
    {
        using var game = WithWeapons(false);
        Assert.DoesNotContain("is carrying", game.Run("wait 4"));
        // WeaponId stays an empty string when no weapon has been assigned.
        Assert.Equal("", Game.Engine.State.Find("c1").WeaponId);
    }
}
