using System;
using System.Collections.Generic;

namespace Schedule1Opps.Core;

/// <summary>
/// The grudge ledger for one save slot. Observations from the game (customers, deals, deaths,
/// officers, robberies) write grudges; a grudge score at the threshold makes an opp, and the day
/// tick, demands and the player's answers move opps between their states. Every change that
/// reaches the game comes back as Effects on a ResolutionResult; everything worth telling the
/// player comes back through DrainEvents. This file holds the state, the observations and the
/// numbers derived from a record; OppsEngine.Demands.cs holds the days, demands and answers.
/// </summary>
public sealed partial class OppsEngine
{
    private const int MaxLog = 200;
    private const int MaxMemory = 12;
    private readonly List<EngineEvent> _events = new List<EngineEvent>();
    private readonly List<ResolutionResult> _autoResults = new List<ResolutionResult>();
    private readonly string _version;

    public GameState State { get; }
    public BalanceConfig Balance { get; }
    public DeterministicRng Rng { get { return State.Rng; } }
    public bool Dirty { get; private set; }
    public Encounter? PendingEncounter { get { return State.Pending; } }

    private OppsEngine(GameState state, BalanceConfig balance, string modVersion)
    {
        State = state;
        Balance = (balance ?? new BalanceConfig()).Sanitize();
        _version = modVersion ?? "";
    }

    public static OppsEngine CreateNew(BalanceConfig balance, string slot, ulong seed, string modVersion)
    {
        var state = new GameState { SaveSlot = slot ?? "", ModVersion = modVersion ?? "", Rng = new DeterministicRng(seed) };
        return new OppsEngine(state, balance, modVersion) { Dirty = true };
    }

    /// <summary>
    /// Builds the engine around a state from SaveCodec.Decode (which already filled in missing
    /// lists), appending what it had to fix to warnings.
    /// </summary>
    public static OppsEngine Import(GameState state, BalanceConfig balance, string modVersion, List<string> warnings)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var engine = new OppsEngine(state, balance, modVersion);
        Encounter? pending = engine.State.Pending;
        if (pending != null && engine.State.Find(pending.RecordId) == null)
        {
            engine.State.Pending = null;
            if (warnings != null) warnings.Add("Dropped a demand from a record the ledger no longer holds.");
        }
        return engine;
    }

    /// <summary>The state to write, stamped with the slot and this version.</summary>
    public GameState Export(string slot)
    {
        State.SaveSlot = slot ?? "";
        State.ModVersion = _version;
        return State;
    }

    public void MarkSaved() { Dirty = false; }

    public List<EngineEvent> DrainEvents()
    {
        var drained = new List<EngineEvent>(_events);
        _events.Clear();
        return drained;
    }

    public List<ResolutionResult> DrainAutoResults()
    {
        var drained = new List<ResolutionResult>(_autoResults);
        _autoResults.Clear();
        return drained;
    }

    // ── Lists ───────────────────────────────────────────────────────

    private static bool OnBooks(CustomerRecord r)
    {
        if (r.Status == OppStatus.Dead) return true;
        return r.Rank > 0 && (r.Status == OppStatus.Active || r.Status == OppStatus.Cowed
            || r.Status == OppStatus.Pacified || r.Status == OppStatus.Turned);
    }

    /// <summary>Opps in display order: active first, then cowed, pacified, dead and turned; higher ranks first.</summary>
    public List<CustomerRecord> Opps()
    {
        var list = State.Records.FindAll(OnBooks);
        list.Sort((a, b) => a.Status != b.Status ? StatusOrder(a.Status).CompareTo(StatusOrder(b.Status))
            : a.Rank != b.Rank ? b.Rank.CompareTo(a.Rank) : string.CompareOrdinal(a.Name, b.Name));
        return list;
    }

    private static int StatusOrder(OppStatus s)
    {
        switch (s)
        {
            case OppStatus.Active: return 0;
            case OppStatus.Cowed: return 1;
            case OppStatus.Pacified: return 2;
            case OppStatus.Dead: return 3;
            default: return 4;
        }
    }

    /// <summary>Watchers and the queue, highest grudge first.</summary>
    public List<CustomerRecord> Watching()
    {
        var list = State.Records.FindAll(r => r.Status == OppStatus.Watching || r.Status == OppStatus.Queued);
        list.Sort((a, b) => GrudgeScore(b).CompareTo(GrudgeScore(a)));
        return list;
    }

    /// <summary>Customers holding an opp slot: alive or dead, but not turned or dissolved.</summary>
    private int ActiveCustomerOpps()
    {
        return State.Records.FindAll(r => !r.IsPolice && r.Rank > 0 && r.Status != OppStatus.Turned && OnBooks(r)).Count;
    }

    // ── Heat ────────────────────────────────────────────────────────

    /// <summary>Rebuilt from ranks, scars, pacts, kills and returns, plus the action offset.</summary>
    public float Notoriety { get { return Math.Max(0f, BaseHeat() + State.ActionHeat); } }

    private float BaseHeat()
    {
        float heat = State.Stats.Kills * 5f + State.Stats.Returns * 3f;
        foreach (CustomerRecord r in State.Records)
        {
            if (OnBooks(r)) heat += r.Rank * 4f;
            heat += r.Scars.Count * 3f;
            if (!string.IsNullOrEmpty(r.PactWith)) heat += 3f;
        }
        return heat;
    }

    /// <summary>Moves the action offset, never below what takes the total heat to zero.</summary>
    private void AddHeat(float delta)
    {
        State.ActionHeat = Math.Max(State.ActionHeat + delta, -BaseHeat());
    }

    public string NotorietyLabel()
    {
        float heat = Notoriety;
        if (heat < 10f) return "cold";
        if (heat < 35f) return "noticed";
        if (heat < 70f) return "hot";
        if (heat < 105f) return "wanted";
        return "burning";
    }

    /// <summary>Every 35 heat removes a day from move intervals, to a minimum of 1.</summary>
    private int Interval(CustomerRecord r)
    {
        return Math.Max(1, Balance.MoveInterval(Math.Max(1, r.Rank)) - (int)(Notoriety / 35f));
    }

    // ── Derived numbers ─────────────────────────────────────────────

    public float GrudgeScore(CustomerRecord r)
    {
        if (r == null) return 0f;
        float sum = 0f;
        foreach (Grudge g in r.Grudges) sum += g.Severity;
        return Math.Min(100f, Math.Max(0f, sum));
    }

    public string StatusLabel(CustomerRecord r)
    {
        switch (r.Status)
        {
            case OppStatus.Active:
                if (r.IsPolice) return "ON THE BADGE";
                return r.NextMoveDay <= State.LastDay ? "DUE" : "ACTIVE";
            case OppStatus.Cowed: return "COWED";
            case OppStatus.Pacified: return r.PacifiedUntilDay < 0 ? "DORMANT" : "PACIFIED";
            case OppStatus.Dead: return "DEAD";
            case OppStatus.Turned: return "CONTACT";
            case OppStatus.Watching: return "WATCHING";
            case OppStatus.Queued: return "QUEUED";
            default: return "CLEAN";
        }
    }

    private static float Round5(float value) { return (float)Math.Round(value / 5f) * 5f; }

    private float HeatShare(CustomerRecord r)
    {
        return Notoriety * Balance.TributeNotorietyFactor * Math.Max(1, r.Rank) / Balance.MaxRank;
    }

    private float TributeMultiplier(CustomerRecord r)
    {
        float m = Archetypes.TributeMultiplier(r.Archetype) * Balance.DifficultyScale * (1f + r.TributeBump);
        if (!string.IsNullOrEmpty(r.PactWith)) m *= Balance.PactTributeMultiplier;
        if (r.HasScar(ScarKind.Betrayed)) m *= Mechanics.BetrayedTribute;
        return m;
    }

    /// <summary>Base tribute for the rank plus a share of weekly spend and heat, times personality, difficulty, pact, scar and interest.</summary>
    public float TributeFor(CustomerRecord r)
    {
        if (r == null) return 0f;
        if (r.IsPolice) return BribeFor(r);
        float raw = Balance.TributeBase(Math.Max(1, r.Rank)) + r.Profile.WeeklySpend * Balance.TributeSpendShare + HeatShare(r);
        return Math.Max(5f, Round5(raw * TributeMultiplier(r)));
    }

    public List<string> TributeFactors(CustomerRecord r)
    {
        var list = new List<string>();
        if (r.Profile.WeeklySpend > 0f) list.Add("weekly spend +" + Text.Money(r.Profile.WeeklySpend * Balance.TributeSpendShare));
        float heat = HeatShare(r);
        if (heat >= 0.5f) list.Add("heat +" + Text.Money(heat));
        list.Add("personality " + Mechanics.Multiplier(Archetypes.TributeMultiplier(r.Archetype)));
        if (Math.Abs(Balance.DifficultyScale - 1f) > 0.001f) list.Add("difficulty " + Mechanics.Multiplier(Balance.DifficultyScale));
        if (!string.IsNullOrEmpty(r.PactWith)) list.Add("pact " + Mechanics.Multiplier(Balance.PactTributeMultiplier));
        if (r.HasScar(ScarKind.Betrayed)) list.Add("Betrayed " + Mechanics.Multiplier(Mechanics.BetrayedTribute));
        if (r.TributeBump > 0f) list.Add("interest +" + Mechanics.Percent(r.TributeBump));
        return list;
    }

    /// <summary>The price an officer names at the cuffs: base, plus half again per rank, plus heat; every payment adds 10%.</summary>
    public float BribeFor(CustomerRecord r)
    {
        if (r == null) return 0f;
        float raw = Balance.BribeBaseAmount * (1f + 0.5f * r.Rank) + Notoriety * 2f;
        return Math.Max(5f, Round5(raw * (1f + 0.1f * r.TimesSettled) * Balance.DifficultyScale));
    }

    public float ThreatChance(CustomerRecord r)
    {
        float chance = Balance.ThreatBaseChance + Archetypes.IntimidationBonus(r.Archetype) - 0.05f * Math.Max(0, r.Rank - 1);
        if (r.HasScar(ScarKind.Unafraid)) chance *= Mechanics.UnafraidThreat;
        return Math.Max(0.05f, Math.Min(0.95f, chance));
    }

    public float GrudgeDecayFor(CustomerRecord r)
    {
        float decay = Balance.GrudgeDecayPerDay * Archetypes.DecayMultiplier(r.Archetype);
        return r.HasScar(ScarKind.Revenant) ? decay * Mechanics.RevenantDecay : decay;
    }

    public int RumorReachFor(CustomerRecord r) { return 1 + Math.Max(0, r.Rank) / 2; }

    /// <summary>Relationship each rumour costs; an ignored deadline spreads half again as hard.</summary>
    public float RumorDamageFor(CustomerRecord r, bool ignored)
    {
        return Balance.RumorDamage * Math.Max(1, r.Rank) * (ignored ? Balance.IgnoredRumorFactor : 1f);
    }

    public int RankFloorFor(CustomerRecord r) { return r.HasScar(ScarKind.Bloodsworn) ? Mechanics.BloodswornRankFloor : 1; }

    /// <summary>What stops a truce, or "open".</summary>
    public string TruceBlocker(CustomerRecord r)
    {
        if (r.HasScar(ScarKind.Burned)) return "Burned, never";
        if (GrudgeScore(r) >= 90f) return "too angry (grudge 90%+)";
        return "open";
    }

    public float GiftReliefScale(CustomerRecord r) { return r.HasScar(ScarKind.Betrayed) ? Mechanics.BetrayedGiftRelief : 1f; }

    // ── Observation ─────────────────────────────────────────────────

    private CustomerRecord Ensure(string id, string name, bool police)
    {
        CustomerRecord? r = State.Find(id);
        if (r != null) return r;
        r = new CustomerRecord
        {
            Id = id, Name = string.IsNullOrEmpty(name) ? id : name, IsPolice = police,
            Profile = new CustomerProfile { Id = id, Name = name ?? id, IsPolice = police },
            LastKnownRelationship = 0.5f,
            Vendetta = (VendettaKind)Rng.Range(0, Mechanics.VendettaCatalog.Length),
        };
        r.Archetype = Archetypes.Derive(r.Profile);
        State.Records.Add(r);
        Dirty = true;
        return r;
    }

    /// <summary>
    /// Reads a customer's or officer's profile. During a handover the deal scores the
    /// relationship drop, so only readings outside one turn a drop into a grudge.
    /// </summary>
    public void ObserveCustomer(CustomerProfile profile, int day, bool handover)
    {
        if (profile == null || string.IsNullOrEmpty(profile.Id)) return;
        bool known = State.Find(profile.Id) != null;
        CustomerRecord r = Ensure(profile.Id, profile.Name, profile.IsPolice);
        float drop = known ? r.LastKnownRelationship - profile.Relationship : 0f;
        r.Profile = profile;
        r.IsPolice = r.IsPolice || profile.IsPolice;
        if (!string.IsNullOrEmpty(profile.Name)) r.Name = profile.Name;
        if (r.Rank == 0) r.Archetype = Archetypes.Derive(profile);
        if (Math.Abs(r.LastKnownRelationship - profile.Relationship) > 0.0001f) Dirty = true;
        r.LastKnownRelationship = profile.Relationship;
        if (!handover && !r.IsPolice && drop >= 0.05f && r.Status != OppStatus.Dead)
        {
            AddGrudge(r, GrudgeKind.Soured, drop * 100f, day, "Their opinion of you dropped.", true);
            Evaluate(r, day);
        }
    }

    public void ObserveDeal(DealObservation deal) { ObserveDeal(deal, deal != null ? deal.Day : 0); }

    /// <summary>Scores a handover: stood up, shorted, below standard and relationship drops become grudges; a clean deal cools them down.</summary>
    public void ObserveDeal(DealObservation deal, int day)
    {
        if (deal == null || string.IsNullOrEmpty(deal.CustomerId)) return;
        CustomerRecord r = Ensure(deal.CustomerId, "", false);
        if (r.IsPolice || r.Status == OppStatus.Dead) return;
        Archetype a = r.Archetype;
        bool hurt = false;
        if (deal.Cancelled)
            hurt |= AddGrudge(r, GrudgeKind.StoodUp, 15f * Archetypes.NeglectSensitivity(a), day, "You called off the deal.", true);
        else
        {
            if (deal.QuantityMatch < 0.99f)
                hurt |= AddGrudge(r, GrudgeKind.Shorted, (5f + 45f * (1f - deal.QuantityMatch)) * Archetypes.QuantitySensitivity(a), day,
                    "The bag came up short (" + Mechanics.Percent(deal.QuantityMatch) + ").", true);
            if (deal.LowestQuality < deal.RequiredQuality)
                hurt |= AddGrudge(r, GrudgeKind.BadProduct, 12f * (deal.RequiredQuality - deal.LowestQuality) * Archetypes.QualitySensitivity(a), day,
                    "The product was below their standards.", true);
        }
        if (deal.RelationshipDrop >= 0.01f)
            hurt |= AddGrudge(r, GrudgeKind.Soured, deal.RelationshipDrop * 100f * Archetypes.PriceSensitivity(a), day, "The deal soured them on you.", true);
        if (!hurt && !deal.Cancelled && r.Grudges.Count > 0)
        {
            Relieve(r, Balance.CleanDealRelief);
            Remember(r, day, "A clean deal cooled them down.");
            AfterRelief(r, day);
        }
        Evaluate(r, day);
        Dirty = true;
    }

    /// <summary>A death is a grudge too; they are back on ReturnDay.</summary>
    public void ObserveDeath(string id, int day, int reviveDays)
    {
        if (string.IsNullOrEmpty(id)) return;
        CustomerRecord r = Ensure(id, "", false);
        if (r.Status == OppStatus.Dead) return;
        AddGrudge(r, GrudgeKind.Died, 20f, day, "Died.", true);
        r.StatusBeforeDeath = r.Status;
        r.Status = OppStatus.Dead;
        r.ReturnDay = day + Math.Max(1, reviveDays);
        State.Stats.Kills++;
        AddLog(day, r.Name + " died. Back on Day " + r.ReturnDay + ".");
        Dirty = true;
    }

    /// <summary>Two knockouts, or one kill, make an officer an opp; later incidents raise his rank.</summary>
    public void ObserveOfficer(OfficerObservation obs)
    {
        if (obs == null || string.IsNullOrEmpty(obs.OfficerId)) return;
        CustomerRecord r = Ensure(obs.OfficerId, obs.Name, true);
        r.IsPolice = true;
        bool killed = obs.Kind == OfficerIncident.Killed;
        if (killed) State.Stats.Kills++;
        int rankBefore = r.Rank;
        AddGrudge(r, killed ? GrudgeKind.Killed : GrudgeKind.KnockedOut,
            killed ? Balance.OppThreshold : Balance.OppThreshold / 2f, obs.Day, killed ? "You killed him." : "You put him down.", false);
        AddLog(obs.Day, r.DisplayName + (killed ? " was killed." : " was knocked out."));
        if (rankBefore > 0) RankUp(r, obs.Day, "put down again");
        else Evaluate(r, obs.Day);
        Dirty = true;
    }

    // ── Grudges ─────────────────────────────────────────────────────

    /// <summary>Adds severity (scaled by difficulty when asked) to the record's grudge of that kind. False when nothing was added.</summary>
    private bool AddGrudge(CustomerRecord r, GrudgeKind kind, float severity, int day, string memory, bool scaled)
    {
        if (scaled) severity *= Balance.DifficultyScale;
        if (severity < 0.5f) return false;
        // The score is capped at 100, so only the room left under the cap is added.
        float room = 100f;
        foreach (Grudge x in r.Grudges) room -= x.Severity;
        float add = Math.Min(severity, room);
        Grudge? g = r.Grudges.Find(x => x.Kind == kind);
        if (g == null && add >= 0.5f) r.Grudges.Add(g = new Grudge { Kind = kind });
        if (g != null && add > 0f) { g.Severity += add; g.Day = day; }
        Remember(r, day, memory);
        Dirty = true;
        return true;
    }

    /// <summary>Takes points off the grudges, oldest first, dropping the ones that reach zero.</summary>
    private void Relieve(CustomerRecord r, float points)
    {
        for (int i = 0; i < r.Grudges.Count && points > 0f; i++)
        {
            float take = Math.Min(points, r.Grudges[i].Severity);
            r.Grudges[i].Severity -= take;
            points -= take;
        }
        r.Grudges.RemoveAll(g => g.Severity < 0.5f);
        Dirty = true;
    }

    /// <summary>A watcher with nothing left expires; an opp with nothing left dissolves.</summary>
    private void AfterRelief(CustomerRecord r, int day)
    {
        if (r.Grudges.Count > 0) return;
        if (r.Status == OppStatus.Watching || r.Status == OppStatus.Queued)
        {
            r.Status = OppStatus.Expired;
            AddLog(day, r.Name + " stopped keeping count.");
        }
        else if (r.Rank > 0 && (r.Status == OppStatus.Active || r.Status == OppStatus.Cowed || r.Status == OppStatus.Pacified))
        {
            BreakPact(r, day, false);
            r.Rank = 0;
            r.Status = OppStatus.Collapsed;
            DropDemand(r);
            Emit(EngineEventKind.Dissolved, r.DisplayName + " let it go.", "", true);
            AddLog(day, r.DisplayName + " let it go; off the books.");
            PromoteQueued(day);
        }
    }

    /// <summary>Moves a record along once its score changes: a first grudge starts watching, the threshold makes an opp.</summary>
    private void Evaluate(CustomerRecord r, int day)
    {
        float score = GrudgeScore(r);
        if (score <= 0f || r.Status == OppStatus.Dead || r.Status == OppStatus.Turned) return;
        if (r.Rank > 0)
        {
            if (r.Status == OppStatus.Collapsed || r.Status == OppStatus.Expired) r.Rank = 0;
            else return;
        }
        if (r.Status == OppStatus.Clean || r.Status == OppStatus.Expired || r.Status == OppStatus.Collapsed)
        {
            r.Status = OppStatus.Watching;
            Grudge? top = r.DominantGrudge();
            Emit(EngineEventKind.Watching, r.DisplayName + " is keeping count.", top != null ? Text.GrudgeName(top.Kind) : "", true);
            AddLog(day, r.DisplayName + " started keeping count.");
        }
        if (score >= Balance.OppThreshold) Promote(r, day);
    }

    private void Promote(CustomerRecord r, int day)
    {
        if (!r.IsPolice && ActiveCustomerOpps() >= Balance.MaxActiveOpps)
        {
            if (r.Status != OppStatus.Queued) AddLog(day, r.Name + " is over the line but waits for a free slot.");
            r.Status = OppStatus.Queued;
            return;
        }
        r.Rank = RankFloorFor(r);
        r.Status = OppStatus.Active;
        r.Robberies = 0;
        if (!r.IsPolice) r.Archetype = Archetypes.Derive(r.Profile);
        r.NextMoveDay = day + Interval(r);
        string title = Title(r);
        Remember(r, day, "Decided you are a problem.");
        if (r.IsPolice)
        {
            Emit(EngineEventKind.PoliceNoticed, r.DisplayName + " has it in for you.", "Rank " + Text.Roman(r.Rank) + " " + title, true);
            AddLog(day, r.DisplayName + " is on the books: Rank " + Text.Roman(r.Rank) + " " + title + ".");
            return;
        }
        State.Stats.OppsBorn++;
        Emit(EngineEventKind.Escalated, r.Name + " is an opp now.", "Rank " + Text.Roman(r.Rank) + " " + title + ", " + Archetypes.Name(r.Archetype), true);
        AddLog(day, r.Name + " became an opp: Rank " + Text.Roman(r.Rank) + " " + title + ", " + Archetypes.Name(r.Archetype) + ", " + Mechanics.VendettaName(r.Vendetta) + ".");
    }

    /// <summary>Promotes the angriest queued watchers while opp slots are free.</summary>
    private void PromoteQueued(int day)
    {
        while (true)
        {
            CustomerRecord? best = null;
            foreach (CustomerRecord r in State.Records)
                if (r.Status == OppStatus.Queued && GrudgeScore(r) >= Balance.OppThreshold && (best == null || GrudgeScore(r) > GrudgeScore(best))) best = r;
            if (best == null || (!best.IsPolice && ActiveCustomerOpps() >= Balance.MaxActiveOpps)) return;
            Promote(best, day);
        }
    }

    private static string Title(CustomerRecord r)
    {
        return r.IsPolice ? Archetypes.PoliceRankTitle(r.Rank) : Archetypes.RankTitle(r.Rank);
    }

    private void RankUp(CustomerRecord r, int day, string why)
    {
        if (r.Rank <= 0 || r.Rank >= Balance.MaxRank) return;
        r.Rank++;
        r.Robberies = 0;
        r.Strikes = 0;
        string title = Title(r);
        Remember(r, day, "Moved up to Rank " + Text.Roman(r.Rank) + ": " + why + ".");
        Emit(EngineEventKind.Escalated, r.DisplayName + " escalated to Rank " + Text.Roman(r.Rank) + " " + title + ".", why, true);
        AddLog(day, r.DisplayName + " escalated to Rank " + Text.Roman(r.Rank) + " (" + why + ").");
    }

    private void AddScar(CustomerRecord r, ScarKind kind, int day)
    {
        if (r.HasScar(kind) || r.Scars.Count >= Balance.MaxScars) return;
        r.Scars.Add(new Scar { Kind = kind, Day = day });
        Remember(r, day, "Scarred: " + Text.ScarName(kind) + ".");
        Emit(EngineEventKind.Scar, r.DisplayName + " is scarred: " + Text.ScarName(kind) + ".", Mechanics.ScarEffect(kind), true);
        AddLog(day, r.DisplayName + " earned a scar: " + Text.ScarName(kind) + ".");
    }

    // ── Weapons ─────────────────────────────────────────────────────

    /// <summary>Records the weapon chosen at the record's current rank; true when the weapon changed.</summary>
    public bool AssignWeapon(string id, string weaponId, string weaponName, int day)
    {
        CustomerRecord? r = State.Find(id);
        if (r == null) return false;
        bool changed = r.WeaponId != (weaponId ?? "");
        r.WeaponId = weaponId ?? "";
        r.WeaponName = weaponName ?? "";
        r.WeaponRank = r.Rank;
        if (changed) Remember(r, day, "Started carrying a " + r.WeaponName + ".");
        Dirty = true;
        return changed;
    }

    public void ClearWeapon(string id)
    {
        CustomerRecord? r = State.Find(id);
        if (r == null) return;
        r.WeaponId = "";
        r.WeaponName = "";
        r.WeaponRank = 0;
        Dirty = true;
    }

    // ── Repairs ─────────────────────────────────────────────────────

    /// <summary>
    /// 1.2.0 misread handovers, so its shorted-bag, cut-product and stood-up grudges cannot be
    /// trusted: they are removed, and customers they made into opps go back to watching.
    /// Returns the number of grudges removed.
    /// </summary>
    public int RepairFalseHandoverCharges(int day, ref int restoredWatching)
    {
        int removed = 0;
        foreach (CustomerRecord r in State.Records)
        {
            if (r.IsPolice) continue;
            int n = r.Grudges.RemoveAll(g => g.Kind == GrudgeKind.Shorted || g.Kind == GrudgeKind.BadProduct || g.Kind == GrudgeKind.StoodUp);
            if (n == 0) continue;
            removed += n;
            Dirty = true;
            if (r.Rank > 0 && r.Status != OppStatus.Dead && r.Status != OppStatus.Turned && GrudgeScore(r) < Balance.OppThreshold)
            {
                BreakPact(r, day, false);
                DropDemand(r);
                r.Rank = 0;
                r.Status = OppStatus.Watching;
                restoredWatching++;
                Remember(r, day, "The ledger was corrected.");
            }
        }
        if (removed > 0) AddLog(day, "Removed " + removed + " false handover grudge(s) written by 1.2.0.");
        return removed;
    }

    // ── Bookkeeping ─────────────────────────────────────────────────

    /// <summary>Takes the record's demand off the table, if it is the one there.</summary>
    private void DropDemand(CustomerRecord r)
    {
        if (State.Pending != null && State.Pending.RecordId == r.Id) State.Pending = null;
    }

    private void Emit(EngineEventKind kind, string text, string subText, bool toast)
    {
        _events.Add(new EngineEvent { Kind = kind, Text = text, SubText = subText ?? "", Toast = toast });
    }

    private void AddLog(int day, string text)
    {
        State.Log.Add(new LogEntry { Day = day, Text = text });
        if (State.Log.Count > MaxLog) State.Log.RemoveRange(0, State.Log.Count - MaxLog);
        Dirty = true;
    }

    private static void Remember(CustomerRecord r, int day, string text)
    {
        r.Memory.Add(new LogEntry { Day = day, Text = text });
        if (r.Memory.Count > MaxMemory) r.Memory.RemoveRange(0, r.Memory.Count - MaxMemory);
    }
}
