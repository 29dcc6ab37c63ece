/*
 * Checks opps who come to collect in person: once the day reaches an opp's NextMoveDay and they
 * dislike the player, they are announced, walk over and present a demand that the ledger opens on,
 * while one who still likes the player stays away. The tests read NextMoveDay from the engine's
 * state and jump the day straight to it instead of waiting out whole days.
 */
using Schedule1Opps.Core;
using Xunit;

namespace Schedule1Opps.Tests;

/// <summary>Opps walking up to collect in person.</summary>
public class VisitTests
{
    [Fact]
    public void A_due_opp_who_dislikes_the_player_walks_up_and_the_ledger_opens_on_the_demand()
    {
        using var game = new Game();
        game.Run("save slot_1", "day 3", "cash 1000", "player at=0,0", "customer c1 Kyle Cooley rel=2 at=40,0", "wait 2",
            "deal c1 units=0/2", "wait 1");
        // The banner counts down from 3 while the opp is on the way, and no encounter is pending
        // until they arrive.
        string coming = game.Run("day " + Game.Engine.State.Find("c1").NextMoveDay, "wait 3", "screen");
        Assert.Contains("[toast] Someone is coming", coming);
        Assert.Contains("KYLE COOLEY IS COMING TO SEE YOU  |  3", coming);
        Assert.Null(Game.Engine.PendingEncounter);

        // 35 more units covers the walk from 40,0; arrival sets PendingEncounter to this
        // customer's record.
        string arrived = game.Run("wait 35", "screen");
        Assert.Contains("[say] Kyle Cooley: ", arrived);
        Assert.Contains("presented a demand in person", arrived);
        Assert.Contains("A DEMAND", arrived);
        Assert.Equal("c1", Game.Engine.PendingEncounter.RecordId);
        // Paying answers the demand and clears the pending encounter.
        Assert.Contains("[say] Kyle Cooley: ", game.Run("tap Pay"));
        Assert.Null(Game.Engine.PendingEncounter);
    }

    [Fact]
    public void One_who_still_likes_the_player_does_not_come()
    {
        using var game = new Game();
        game.Run("save slot_1", "day 3", "player at=0,0", "customer c1 Lou Bird rel=2 at=10,10", "wait 2",
            "deal c1 units=0/2", "relation c1 4", "wait 2");
        string street = game.Run("day " + Game.Engine.State.Find("c1").NextMoveDay, "wait 10", "phone", "wait 1", "tap OPPS", "wait 0.5", "screen");
        Assert.DoesNotContain("Someone is coming", street);
        Assert.Contains("They still like you too much to visit.", street);
    }
}
