/*
 * Engine rule tests build OppsEngine instances directly, without the game, and feed them the
 * observations and answers the mod would: customers, deals, deaths, robberies, officer incidents,
 * day ticks, gifts, bribes and demand resolutions. Helpers make an engine on day 1, add a
 * customer, and short that customer until they turn. The checks then cover grudge scaling, the
 * active-opp cap, return days, pacts, heat, chance formulas, weapon picks, save round trips, the
 * file store and sync messages. Parallel runs are off for the whole assembly because tests share
 * static state such as Lobby.Instance, MoneyManager.Instance, Game.Engine and the process's
 * current directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Schedule1Opps.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Schedule1Opps.Tests;

/// <summary>The engine's rules that the jobs rest on, called the way the mod calls them.</summary>
public class EngineRulesTests
{
    private static OppsEngine NewEngine(int maxOpps = 4)
    {
        // A sanitized config capped at maxOpps active opps, with seed 42.
        var engine = OppsEngine.CreateNew(new BalanceConfig { MaxActiveOpps = maxOpps }.Sanitize(), "slot_1", 42UL, "1.3.0");
        // Day 1 matches the day the helpers report their observations on.
        engine.State.LastDay = 1;
        return engine;
    }

    private static CustomerRecord Customer(OppsEngine engine, string id, float rel = 0.4f, int standards = 1)
    {
        // Adds the customer on day 1 with a fixed weekly spend and returns the engine's record.
        // The tests keep that record and read it later as it changes.
        engine.ObserveCustomer(new CustomerProfile { Id = id, Name = id.ToUpperInvariant(), Relationship = rel, Standards = standards, WeeklySpend = 400f }, 1, false);
        return engine.State.Find(id);
    }

    private static void Short(OppsEngine engine, string id, int day = 1, float match = 0f)
    {
        // A handover by the player whose quality is exactly as required, so only the quantity
        // match, 0 by default, makes it a bad deal.
        engine.ObserveDeal(new DealObservation { CustomerId = id, Day = day, HandoverByPlayer = true, QuantityMatch = match, LowestQuality = 1, RequiredQuality = 1 }, day);
    }

    /// <summary>An opp: shorted until the score reaches the threshold.</summary>
    private static CustomerRecord Opp(OppsEngine engine, string id)
    {
        Customer(engine, id);
        while (engine.State.Find(id).Rank == 0 && engine.State.Find(id).Status != OppStatus.Queued) Short(engine, id);
        return engine.State.Find(id);
    }

    [Fact]
    public void Difficulty_and_personality_scale_a_grudge()
    {
        var easy = OppsEngine.CreateNew(new BalanceConfig { DifficultyScale = 0.5f }.Sanitize(), "s", 1UL, "v");
        var hard = OppsEngine.CreateNew(new BalanceConfig { DifficultyScale = 2f }.Sanitize(), "s", 1UL, "v");
        foreach (var e in new[] { easy, hard }) { Customer(e, "c1"); Short(e, "c1", 1, 0.5f); }
        // Both engines see the same half-filled deal. The hard score is expected to be four times
        // the easy one, the ratio of 2 to 0.5.
        Assert.Equal(4f, hard.GrudgeScore(hard.State.Find("c1")) / easy.GrudgeScore(easy.State.Find("c1")), 3);

        var engine = NewEngine();
        var snob = Customer(engine, "snob", standards: 4);
        var drifter = Customer(engine, "drifter", standards: 1);
        foreach (var id in new[] { "snob", "drifter" })
            engine.ObserveDeal(new DealObservation { CustomerId = id, Day = 1, QuantityMatch = 1f, LowestQuality = 0, RequiredQuality = 1 }, 1);
        Assert.Equal(Archetype.Connoisseur, snob.Archetype);
        Assert.Equal(Archetypes.QualitySensitivity(Archetype.Connoisseur) / Archetypes.QualitySensitivity(drifter.Archetype),
            engine.GrudgeScore(snob) / engine.GrudgeScore(drifter), 3);
    }

    [Fact]
    public void Only_MaxActiveOpps_are_opps_and_cutting_one_loose_frees_the_slot()
    {
        var engine = NewEngine(maxOpps: 1);
        var first = Opp(engine, "c1");
        var second = Opp(engine, "c2");
        Assert.Equal(OppStatus.Active, first.Status);
        // The cap of one sends the second opp to the queue, where Watching lists it.
        Assert.Equal(OppStatus.Queued, second.Status);
        Assert.Contains(engine.Watching(), x => x.Id == "c2");

        // Raising ActionHeat by 10 is expected to raise Notoriety by the same 10.
        float heat = engine.Notoriety + 10f;
        engine.State.ActionHeat += 10f;
        var result = engine.CutLoose("c1", 1);
        Assert.True(result.Accepted);
        Assert.Equal(OppStatus.Turned, first.Status);
        Assert.Equal(OppStatus.Active, second.Status);
        Assert.Equal(heat - 3f + 4f, engine.Notoriety, 3); // cut loose -3; the promoted opp's rank adds 4
    }

    [Fact]
    public void A_relationship_drop_outside_a_deal_is_a_grudge()
    {
        var engine = NewEngine();
        var r = Customer(engine, "c1", rel: 0.8f);
        // A 0.2 drop reported with the last argument true leaves no grudge.
        engine.ObserveCustomer(new CustomerProfile { Id = "c1", Name = "C1", Relationship = 0.6f }, 2, true);
        Assert.Empty(r.Grudges);
        // The same 0.2 drop reported with false writes a Soured grudge of severity 20.
        engine.ObserveCustomer(new CustomerProfile { Id = "c1", Name = "C1", Relationship = 0.4f }, 2, false);
        Assert.Equal(GrudgeKind.Soured, r.DominantGrudge().Kind);
        Assert.Equal(20f, r.DominantGrudge().Severity, 3);
    }

    [Fact]
    public void The_dead_return_on_their_day()
    {
        var engine = NewEngine();
        var r = Opp(engine, "c1");
        // Dying on day 2 with a delay of 3 sets the return day to 5. A second death report on day
        // 3 keeps 5 instead of moving it to 6.
        engine.ObserveDeath("c1", 2, 3);
        Assert.Equal(OppStatus.Dead, r.Status);
        Assert.Equal(5, r.ReturnDay);
        engine.ObserveDeath("c1", 3, 3);
        Assert.Equal(5, r.ReturnDay);
        for (int d = 2; d <= 4; d++) engine.TickDay(d, 0f, false);
        Assert.Equal(OppStatus.Dead, r.Status);
        // Clears earlier events so the Crossed event checked below can only come from the day-5
        // tick.
        engine.DrainEvents();
        engine.TickDay(5, 0f, false);
        Assert.Equal(OppStatus.Active, r.Status);
        Assert.True(r.HasScar(ScarKind.Revenant));
        Assert.Contains(engine.DrainEvents(), e => e.Kind == EngineEventKind.Crossed);
    }

    private static Encounter DueDemand(OppsEngine engine, CustomerRecord r, float cash = 10000f)
    {
        engine.TickDay(r.NextMoveDay, cash, true);
        // Fails the test at once if the tick to the move day drew no encounter.
        Assert.NotNull(engine.PendingEncounter);
        return engine.PendingEncounter;
    }

    [Fact]
    public void A_rejected_answer_changes_nothing()
    {
        var engine = NewEngine();
        var r = Opp(engine, "c1");
        // With only 5 cash carried, the Settle option is drawn disabled.
        var demand = DueDemand(engine, r, cash: 5f);
        Assert.False(demand.Options.First(o => o.Kind == ResolutionKind.Settle).Enabled);
        // Encoding the whole state before and after shows that the three refused calls changed
        // none of it.
        string before = SaveCodec.Encode(engine.State, false);
        Assert.False(engine.Resolve(ResolutionKind.Settle, engine.State.LastDay, 5f).Accepted);
        Assert.False(engine.Resolve(ResolutionKind.Truce, engine.State.LastDay, 5f).Accepted);
        Assert.False(engine.SendGift("c1", 100f, engine.State.LastDay, 5f).Accepted);
        Assert.Equal(before, SaveCodec.Encode(engine.State, false));
    }

    [Fact]
    public void Gifts_pacify_and_heat_shortens_move_intervals()
    {
        var engine = NewEngine();
        var r = Opp(engine, "c1");
        float heat = engine.Notoriety;
        // A gift of 50 with 1000 carried comes back as a cash effect of -50 and lowers notoriety
        // by 3.
        var gift = engine.SendGift("c1", 50f, 1, 1000f);
        Assert.True(gift.Accepted);
        Assert.Equal(-50f, gift.Effects.Single(e => e.Kind == EffectKind.Cash).Amount);
        Assert.Equal(OppStatus.Pacified, r.Status);
        Assert.True(r.PacifiedUntilDay > 1);
        Assert.Equal(heat - 3f, engine.Notoriety, 3);

        var calm = NewEngine();
        var a = Opp(calm, "c1");
        Assert.Equal(1 + calm.Balance.MoveInterval(1), a.NextMoveDay);
        var hot = NewEngine();
        // With ActionHeat at 70, the first move comes two days sooner than MoveInterval(1) days
        // after day 1.
        hot.State.ActionHeat = 70f;
        var b = Opp(hot, "c1");
        Assert.Equal(1 + hot.Balance.MoveInterval(1) - 2, b.NextMoveDay);
    }

    [Fact]
    public void Rank_three_opps_form_pacts_and_bill_jointly()
    {
        var engine = NewEngine();
        var a = Opp(engine, "c1");
        var b = Opp(engine, "c2");
        a.Rank = b.Rank = 3;
        // Both at rank 3, with their moves pushed out to day 1000, so the daily ticks only look
        // for a pact, for up to 200 days.
        a.NextMoveDay = b.NextMoveDay = 1000;
        float single = engine.TributeFor(a);
        for (int day = 2; day <= 200 && string.IsNullOrEmpty(a.PactWith); day++) engine.TickDay(day, 0f, false);
        Assert.Equal("c2", a.PactWith);
        Assert.Equal("c1", b.PactWith);
        // A pact raises a member's tribute above what it was alone.
        Assert.True(engine.TributeFor(a) > single);
        a.NextMoveDay = engine.State.LastDay + 1;
        // Making c1 due the next day with a Spite grudge of severity 100 brings a joint strike,
        // billed as both tributes together.
        a.Grudges.Add(new Grudge { Kind = GrudgeKind.Spite, Severity = 100f });
        engine.TickDay(engine.State.LastDay + 1, 0f, true);
        Assert.Equal(EncounterKind.PactStrikes, engine.PendingEncounter.Kind);
        Assert.Equal(engine.TributeFor(a) + engine.TributeFor(b), engine.PendingEncounter.Options[0].Cost, 1);

        engine.Resolve(ResolutionKind.Ignore, engine.State.LastDay, 0f);
        int rank = b.Rank;
        // Cutting one member loose leaves the other marked Bloodsworn, one rank higher and out of
        // the pact.
        engine.CutLoose("c1", engine.State.LastDay);
        Assert.True(b.HasScar(ScarKind.Bloodsworn));
        Assert.Equal(rank + 1, b.Rank);
        Assert.Equal("", b.PactWith);
    }

    [Fact]
    public void Robbery_writes_a_grudge_two_raise_an_opp_and_robbing_a_paid_off_opp_is_a_betrayal()
    {
        var engine = NewEngine();
        Customer(engine, "c1");
        // Robbing 300 of 400 is a 0.75 share, so severity is RobberyBaseSeverity plus 0.75 times
        // RobberyShareSeverity, and the 300 comes back as a cash effect.
        var first = engine.RecordRobbery("c1", "C1", 300f, 400f, 1);
        Assert.Equal(300f, first.Effects.Single(e => e.Kind == EffectKind.Cash).Amount);
        var r = engine.State.Find("c1");
        Assert.Equal(engine.Balance.RobberyBaseSeverity + engine.Balance.RobberyShareSeverity * 0.75f, r.Grudges.Single(g => g.Kind == GrudgeKind.Robbed).Severity, 3);
        Assert.Equal(1, engine.State.Stats.Robberies);

        var opp = Opp(engine, "c2");
        // For an opp, the first robbery leaves the rank at 1. The second raises it to 2 and resets
        // the robbery count to 0.
        engine.RecordRobbery("c2", "C2", 10f, 100f, 1);
        Assert.Equal(1, opp.Rank);
        engine.RecordRobbery("c2", "C2", 10f, 100f, 2);
        Assert.Equal(2, opp.Rank);
        Assert.Equal(0, opp.Robberies);

        // Robbing an opp who was just paid off with a gift marks them Betrayed and ends the
        // pacified status.
        engine.SendGift("c2", 100f, 2, 1000f);
        engine.RecordRobbery("c2", "C2", 10f, 100f, 3);
        Assert.True(opp.HasScar(ScarKind.Betrayed));
        Assert.Equal(OppStatus.Active, opp.Status);
    }

    [Fact]
    public void Officers_become_opps_from_two_knockouts_or_one_kill_and_learn_the_price()
    {
        var engine = NewEngine();
        // One knockout leaves the officer at rank 0 and a second makes rank 1. A single kill
        // reaches rank 1 at once and raises a PoliceNoticed event.
        engine.ObserveOfficer(new OfficerObservation { OfficerId = "o1", Name = "Reyes", Kind = OfficerIncident.KnockedOut, Day = 1 });
        Assert.Equal(0, engine.State.Find("o1").Rank);
        engine.ObserveOfficer(new OfficerObservation { OfficerId = "o1", Name = "Reyes", Kind = OfficerIncident.KnockedOut, Day = 1 });
        Assert.Equal(1, engine.State.Find("o1").Rank);
        engine.ObserveOfficer(new OfficerObservation { OfficerId = "o2", Name = "Diaz", Kind = OfficerIncident.Killed, Day = 1 });
        var diaz = engine.State.Find("o2");
        Assert.Equal(1, diaz.Rank);
        Assert.Contains(engine.DrainEvents(), e => e.Kind == EngineEventKind.PoliceNoticed);

        float price = engine.BribeFor(diaz);
        // One less than the price in cash is refused and the exact price is accepted; the officer
        // is then pacified and the next price is higher.
        Assert.False(engine.PayBribe("o2", price, 1, price - 1f).Accepted);
        Assert.True(engine.PayBribe("o2", price, 1, price).Accepted);
        Assert.Equal(1, engine.State.Stats.BribesPaid);
        Assert.Equal(OppStatus.Pacified, diaz.Status);
        Assert.True(engine.BribeFor(diaz) > price);
        // Refusing o1's bribe raises that officer from rank 1 to 2.
        engine.RefuseBribe("o1", 1);
        Assert.Equal(2, engine.State.Find("o1").Rank);
    }

    [Fact]
    public void Police_chances_follow_the_settings_rules()
    {
        // The chance is base times multiplier times 1.25 when the flag is true, or times 0.75 when
        // it is false: 0.35 × 2 × 1.25 = 0.875.
        Assert.Equal(0.35f * 2f * 1.25f, Mechanics.PoliceReportChance(0.35f, 2f, true), 4);
        Assert.Equal(0.35f * 2f * 0.75f, Mechanics.PoliceReportChance(0.35f, 2f, false), 4);
        // 0.5 × 5 × 1.25 = 3.125 is held to 0.95. A multiplier of 9 gives the same as 5, so the
        // multiplier has a ceiling, and 0 or NaN gives no chance at all.
        Assert.Equal(0.95f, Mechanics.PoliceReportChance(0.5f, 5f, true), 4);
        Assert.Equal(Mechanics.PoliceReportChance(0.1f, 5f, true), Mechanics.PoliceReportChance(0.1f, 9f, true), 4);
        Assert.Equal(0f, Mechanics.PoliceReportChance(0.5f, 0f, true));
        Assert.Equal(0f, Mechanics.PoliceReportChance(0.5f, float.NaN, true));
        // The bribe chance starts at the base for a count of 0, grows with the count and does not
        // pass 1.
        Assert.Equal(0.35f, Mechanics.BribeChance(0.35f, 0), 4);
        Assert.True(Mechanics.BribeChance(0.35f, 2) > Mechanics.BribeChance(0.35f, 1));
        Assert.Equal(1f, Mechanics.BribeChance(1f, 3), 4);
    }

    [Fact]
    public void Weapon_picker_is_stable_and_higher_ranks_draw_stronger()
    {
        var choices = Enumerable.Range(0, 10).Select(i => new WeaponChoice { Id = "w" + i, Name = "W" + i, Power = i }).ToList();
        var shuffled = choices.AsEnumerable().Reverse().ToList();
        // For a given id and rank the pick depends on the list's contents, not its order. Rank 5
        // draws power 8 or 9 out of 0 to 9, rank 1 draws power 0 or 1, and an empty list gives
        // null.
        Assert.Equal(WeaponPicker.Choose(choices, "c1", 2).Id, WeaponPicker.Choose(shuffled, "c1", 2).Id);
        Assert.True(WeaponPicker.Choose(choices, "c1", 5).Power >= 8f);
        Assert.True(WeaponPicker.Choose(choices, "c1", 1).Power <= 1f);
        Assert.Null(WeaponPicker.Choose(new List<WeaponChoice>(), "c1", 1));
    }

    [Fact]
    public void The_ledger_round_trips_and_the_random_source_continues()
    {
        var engine = NewEngine();
        Opp(engine, "c1");
        string json = SaveCodec.Encode(engine.Export("slot_1"), true);
        // Decode collects warnings and Import receives the same list; none are expected.
        var copy = OppsEngine.Import(SaveCodec.Decode(json, out var warnings), new BalanceConfig(), "1.3.0", warnings);
        Assert.Empty(warnings);
        Assert.Equal(json, SaveCodec.Encode(copy.Export("slot_1"), true));
        // The copy's random source gives the same next value as the original, so its state
        // survives the save.
        Assert.Equal(engine.Rng.NextULong(), copy.Rng.NextULong());

        // Text that is not JSON decodes to a ledger with no records plus a warning.
        var broken = SaveCodec.Decode("{ not json", out var problems);
        Assert.Empty(broken.Records);
        Assert.Contains(problems, w => w.Contains("not valid JSON"));
    }

    [Fact]
    public void The_store_archives_and_sets_aside_an_unreadable_file()
    {
        // A fresh temporary folder becomes the current directory before the store is made. The
        // finally block restores the old directory and deletes everything.
        string dir = Path.Combine(Path.GetTempPath(), "opps-store-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string old = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(dir);
        try
        {
            var store = new SaveStore();
            // With no file yet, loading gives null and no warnings.
            Assert.Null(store.Load("slot_1", out var none));
            Assert.Empty(none);
            Assert.True(store.Save(NewEngine().Export("slot_1"), "slot_1"));
            Assert.NotNull(store.Load("slot_1", out _));
            // Archive sets the ledger aside as a *.old-* file without error, after which the slot
            // no longer loads.
            store.Archive("slot_1");
            Assert.Equal("", store.LastError);
            Assert.Null(store.Load("slot_1", out _));
            Assert.Single(Directory.GetFiles(store.RootPath, "*.old-*"));

            // A garbage ledger for slot_2 loads as null with a JSON warning and is set aside too,
            // making two *.old-* files.
            File.WriteAllText(Path.Combine(store.RootPath, "slot_2.ledger.json"), "garbage");
            Assert.Null(store.Load("slot_2", out var warnings));
            Assert.Contains(warnings, w => w.Contains("not valid JSON"));
            Assert.Equal(2, Directory.GetFiles(store.RootPath, "*.old-*").Length);
        }
        finally
        {
            Directory.SetCurrentDirectory(old);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Sync_messages_round_trip_and_reject_each_other()
    {
        // 20000 seeded random bytes are more than one message holds, so Encode splits them into
        // chunks.
        var data = new byte[20000];
        new System.Random(7).NextBytes(data);
        var chunks = LedgerSyncProtocol.Encode("abc123", data);
        Assert.True(chunks.Count > 1);
        var parts = new Dictionary<int, string>();
        string hash = null;
        foreach (string c in chunks)
        {
            Assert.False(LedgerSyncProtocol.TryParseAction(c, out _, out _, out _));
            Assert.True(LedgerSyncProtocol.TryParseChunk(c, out string nonce, out int index, out int count, out hash, out string piece));
            Assert.Equal("abc123", nonce);
            Assert.Equal(chunks.Count, count);
            // Pieces are keyed by index, the way a receiver collects them in any order.
            parts[index] = piece;
        }
        Assert.True(LedgerSyncProtocol.TryReassemble(parts, chunks.Count, out string base64));
        byte[] back = System.Convert.FromBase64String(base64);
        Assert.Equal(data, back);
        // The hash carried in the chunks checks the reassembled bytes. Flipping one bit fails the
        // check, and a missing piece makes reassembly fail.
        Assert.True(LedgerSyncProtocol.Verify(hash, back));
        back[0] ^= 1;
        Assert.False(LedgerSyncProtocol.Verify(hash, back));
        parts.Remove(0);
        Assert.False(LedgerSyncProtocol.TryReassemble(parts, chunks.Count, out _));

        // An argument containing ;, | and : comes through the action round trip intact.
        string action = LedgerSyncProtocol.Action("n1", "gift", "c:7;x|y:125.5");
        Assert.True(LedgerSyncProtocol.TryParseAction(action, out string n, out string kind, out string arg));
        Assert.Equal(("n1", "gift", "c:7;x|y:125.5"), (n, kind, arg));
        // Each parser rejects the other kinds of message and foreign text, and an action cut short
        // by two characters does not parse as a visit.
        Assert.False(LedgerSyncProtocol.TryParsePush(action, out _));
        Assert.False(LedgerSyncProtocol.TryParseRequest("hello from another mod", out _));
        Assert.False(LedgerSyncProtocol.TryParseVisit(action.Substring(0, action.Length - 2), out _, out _));
    }
}
