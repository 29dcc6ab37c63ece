/*
 * Customer tests run the whole Game through scripted commands, make deals and other events, then
 * read the engine's record for each customer along with the printed log and phone screens. They
 * follow one customer from clean to watched to opp and back down, the MaxOpps queue, relationship
 * drops, and deaths with their return day. One test calls Customer.ProcessHandover directly to
 * check that a handover delivered twice yields a single grudge.
 */
using System.Linq;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Schedule1Opps.Core;
using UnityEngine;
using Xunit;

namespace Schedule1Opps.Tests;

/// <summary>Customers keeping count and becoming opps, through the deal hook and the sensors.</summary>
public class CustomerTests
{
    /// <summary>
    /// Reads the live record from the running Game's engine, so it shows the state after the last
    /// Run.
    /// </summary>
    private static CustomerRecord Record(string id) { return Game.Engine.State.Find(id); }

    [Fact]
    public void Bad_deals_put_a_customer_on_watch_then_make_an_opp_and_a_clean_deal_cools_them()
    {
        using var game = new Game();
        game.Run("save slot_1", "day 3", "customer c1 Kyle Cooley rel=4", "wait 2");
        game.Run("deal c1", "wait 2.5");
        // A full deal at relationship 4 leaves the customer clean.
        Assert.Equal(OppStatus.Clean, Record("c1").Status);

        // A quality-1 deal counts as a cut, and this first grudge only puts Kyle on watch.
        string log = game.Run("deal c1 quality=1", "wait 2.5");
        Assert.Contains("[Watching] Kyle Cooley is keeping count. (cut product)", log);
        Assert.Contains("[toast] A customer turned", log);

        // Delivering 0 of 2 units on top of that pushes the score past the opp threshold.
        log = game.Run("deal c1 units=0/2", "wait 2.5");
        Assert.Contains("[Escalated] Kyle Cooley is an opp now.", log);
        Assert.Contains("[toast] An opp escalated", log);
        string card = game.Run("phone", "wait 1", "tap OPPS", "wait 0.5", "tap OPPS 1", "screen");
        Assert.Contains("Rank I Hothead", card);
        Assert.Contains("Vendetta: ", card);
        Assert.Contains("GRUDGE ", card);
        Assert.Contains("WHAT THEY REMEMBER", card);
        Assert.Contains("1 opps born", card);

        // This is the score before a clean deal; afterwards it must be lower by exactly
        // CleanDealRelief, to two decimals.
        float score = Game.Engine.GrudgeScore(Record("c1"));
        game.Run("phone close", "deal c1", "wait 2.5");
        Assert.Equal(score - Game.Engine.Balance.CleanDealRelief, Game.Engine.GrudgeScore(Record("c1")), 2);
    }

    [Fact]
    public void Over_MaxOpps_a_customer_keeps_watching()
    {
        using var game = new Game();
        // With MaxOpps 1, both customers earn opp status, but only the first takes the one slot;
        // the second is queued and listed as watched.
        game.Run("set MaxOpps 1", "save slot_1", "day 3", "customer c1 Kyle Cooley rel=2", "customer c2 Jess Ray rel=2", "wait 2",
            "deal c1 units=0/2", "deal c1 quality=0", "deal c2 units=0/2", "deal c2 quality=0", "wait 1");
        Assert.Equal(OppStatus.Active, Record("c1").Status);
        Assert.Equal(OppStatus.Queued, Record("c2").Status);
        Assert.Contains("[WATCHED 1]", game.Run("phone", "wait 1", "tap OPPS", "wait 0.5", "screen"));
    }

    [Fact]
    public void A_relationship_drop_and_a_death_are_grudges_and_the_dead_come_back()
    {
        using var game = new Game();
        game.Run("save slot_1", "day 3", "customer c1 Kyle Cooley rel=4", "customer c2 Jess Ray rel=4", "wait 2");
        game.Run("relation c2 2", "wait 2");
        Assert.Equal(GrudgeKind.Soured, Record("c2").DominantGrudge().Kind);

        game.Run("kill c1", "wait 2");
        // Killed on day 3, Kyle's phone card gives day 6 as the return day.
        Assert.Contains("Dead until Day 6.", game.Run("phone", "wait 1", "tap OPPS", "wait 0.5", "tap OPPS 1", "screen"));
        string back = game.Run("phone close", "day 5", "wait 2");
        Assert.DoesNotContain("Back from the dead", back);
        // Day 5 is one short of the return day. After a revive, day 6 brings the
        // back-from-the-dead toast and a status other than Dead.
        back = game.Run("revive c1", "day 6", "wait 2");
        Assert.Contains("[toast] Back from the dead | Kyle Cooley is back from the dead.", back);
        Assert.NotEqual(OppStatus.Dead, Record("c1").Status);
    }

    [Fact]
    public void The_same_handover_delivered_twice_counts_once_and_a_cancel_is_a_grudge()
    {
        using var game = new Game();
        game.Run("save slot_1", "day 3", "customer c1 Kyle Cooley rel=4", "customer c2 Jess Ray rel=4", "wait 2");
        Customer customer = Game.Npc("c1").GetComponent<Customer>();
        // A bare contract asking for 2 units of weed, answered with 1 Standard unit, makes a short
        // delivery.
        var contract = new GameObject("Contract").AddComponent<Contract>();
        contract.ProductList.entries.Add(new ProductList.Entry { ProductID = "weed", Quantity = 2 });
        var items = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        items.Add(new ProductItemInstance(new ItemDefinition { ID = "weed" }, 1, EQuality.Standard));
        customer.ProcessHandover(contract, items, true, false);
        // The same contract and items handed over twice must leave a single grudge.
        customer.ProcessHandover(contract, items, true, false);
        game.Run("wait 1");
        float once = Record("c1").Grudges.Single().Severity;
        // The expected severity of that one short handover.
        Assert.Equal(27.5f, once, 2);

        // A cancelled deal is recorded as a StoodUp grudge.
        game.Run("cancel c2", "wait 1");
        Assert.Equal(GrudgeKind.StoodUp, Record("c2").Grudges.Single().Kind);
    }
}
