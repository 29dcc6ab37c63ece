/*
 * Holds the data the engine saves and passes around. GameState is the saved root: it owns every
 * CustomerRecord, the shared log, the stats, the single pending Encounter and the random source,
 * so saving and reloading it resumes the same state. Each CustomerRecord carries its rank, status,
 * timers, grudges, scars and pact link, which the engine reads and rewrites on each tick and
 * answer. Encounter, ResolutionResult and Effect carry a demand to the player and its outcome back
 * to the game, and the observation types carry game events in.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Schedule1Opps.Core;

/// <summary>One save slot's ledger. Everything here is written to the ledger file, the random source included.</summary>
public sealed class GameState
{
    public string ModVersion { get; set; } = "";
    public string SaveSlot { get; set; } = "";
    public long SaveCreatedTicks { get; set; }
    /// <summary>
    /// The last day TickDay processed; TickDay ignores any day not greater than this.
    /// </summary>
    public int LastDay { get; set; }
    /// <summary>Heat from the player's answers, added to the heat rebuilt from the records.</summary>
    public float ActionHeat { get; set; }
    /// <summary>
    /// Saved with the rest, so a reloaded ledger continues the same sequence of pacts, threats and
    /// rumours.
    /// </summary>
    public DeterministicRng Rng { get; set; } = new DeterministicRng();
    public List<CustomerRecord> Records { get; set; } = new List<CustomerRecord>();
    public List<LogEntry> Log { get; set; } = new List<LogEntry>();
    public Stats Stats { get; set; } = new Stats();
    /// <summary>
    /// At most one demand is on the table at a time; BeginEncounter refuses a second while this is
    /// set, and Answer clears it.
    /// </summary>
    public Encounter? Pending { get; set; }

    /// <summary>
    /// A linear scan that returns the first record with a matching id; a null or empty id returns
    /// null without scanning.
    /// </summary>
    public CustomerRecord? Find(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        for (int i = 0; i < Records.Count; i++)
            if (Records[i].Id == id) return Records[i];
        return null;
    }
}

/// <summary>
/// Running totals. CashPaid gathers tributes, truces, gifts and bribes, and CashTaken gathers
/// robbery takings and cash lost to a failed threat.
/// </summary>
public sealed class Stats
{
    public int OppsBorn { get; set; }
    public int Robberies { get; set; }
    public int EncountersResolved { get; set; }
    public float CashPaid { get; set; }
    public float CashTaken { get; set; }
    public int BribesPaid { get; set; }
    public int Kills { get; set; }
    public int Returns { get; set; }
}

public sealed class LogEntry
{
    public int Day { get; set; }
    public string Text { get; set; } = "";
}

public sealed class Grudge
{
    public GrudgeKind Kind { get; set; }
    public float Severity { get; set; }
    public int Day { get; set; }
}

public sealed class Scar
{
    public ScarKind Kind { get; set; }
    public int Day { get; set; }
}

/// <summary>What the game last showed of a customer or officer.</summary>
public sealed class CustomerProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Drug { get; set; } = "";
    public int Standards { get; set; }
    public float Affinity { get; set; }
    public float Addiction { get; set; }
    /// <summary>
    /// Starts at 0.5 rather than 0 until the game reports a reading.
    /// </summary>
    public float Relationship { get; set; } = 0.5f;
    public float RawRelationship { get; set; }
    public float WeeklySpend { get; set; }
    public int OrdersPerWeek { get; set; }
    public int CompletedDeliveries { get; set; }
    public int Day { get; set; }
    public bool IsPolice { get; set; }
}

public sealed class CustomerRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsPolice { get; set; }
    /// <summary>
    /// The engine treats a rank above 0 as an opp; demands, gifts and cut-looses all require it.
    /// </summary>
    public int Rank { get; set; }
    public OppStatus Status { get; set; }
    public CustomerProfile Profile { get; set; } = new CustomerProfile();
    /// <summary>
    /// The relationship reading the engine expects next; Touch moves it with every relationship
    /// effect, clamped to [0, 1].
    /// </summary>
    public float LastKnownRelationship { get; set; }
    public Archetype Archetype { get; set; }
    public VendettaKind Vendetta { get; set; }
    public List<Grudge> Grudges { get; set; } = new List<Grudge>();
    public List<Scar> Scars { get; set; } = new List<Scar>();
    public List<LogEntry> Memory { get; set; } = new List<LogEntry>();
    /// <summary>
    /// The earliest day the record may be due for a visit; answers, gifts, threats and waking all
    /// move it.
    /// </summary>
    public int NextMoveDay { get; set; }
    public int CowedUntilDay { get; set; }
    /// <summary>
    /// Set to -1 by a truce, which the day tick never wakes; a gift or bribe sets a real day.
    /// </summary>
    public int PacifiedUntilDay { get; set; }
    public int ReturnDay { get; set; }
    /// <summary>The status a dead record goes back to on ReturnDay.</summary>
    public OppStatus StatusBeforeDeath { get; set; }
    /// <summary>The day they came back from the dead; their next demand is a Return.</summary>
    public int ReturnedDay { get; set; } = -1;
    public float TotalPaid { get; set; }
    /// <summary>
    /// Counted by settles, truces and bribes; a Cowed record with a count above 0 counts as paid
    /// off when robbed.
    /// </summary>
    public int TimesSettled { get; set; }
    /// <summary>
    /// Counted only while the record is ranked and alive; the second robbery raises rank.
    /// </summary>
    public int Robberies { get; set; }
    /// <summary>Refusals, ignored deadlines and failed threats since their last rank; two raise it.</summary>
    public int Strikes { get; set; }
    /// <summary>
    /// Empty when there is no pact; both partners point at each other, and BreakPact clears both
    /// sides.
    /// </summary>
    public string PactWith { get; set; } = "";
    /// <summary>Extra tribute share added by the Interest vendetta, as a fraction.</summary>
    public float TributeBump { get; set; }
    /// <summary>Visit chances used up on VisitDeferralDay (PostponeVisit); three use up the day.</summary>
    public int VisitDeferral { get; set; }
    /// <summary>
    /// -1 means no deferral day has been recorded, so UsedToday reports 0 chances used.
    /// </summary>
    public int VisitDeferralDay { get; set; } = -1;
    public string WeaponId { get; set; } = "";
    public string WeaponName { get; set; } = "";
    public int WeaponRank { get; set; }

    /// <summary>
    /// Computed on each read and left out of the saved ledger, so only Name is stored.
    /// </summary>
    [JsonIgnore]
    public string DisplayName { get { return IsPolice ? "Officer " + Name : Name; } }

    /// <summary>
    /// Returns the most severe grudge, or null when there are none; on a tie the earliest in the
    /// list wins, because only a strictly greater severity replaces it.
    /// </summary>
    public Grudge? DominantGrudge()
    {
        Grudge? best = null;
        for (int i = 0; i < Grudges.Count; i++)
            if (best == null || Grudges[i].Severity > best.Severity) best = Grudges[i];
        return best;
    }

    /// <summary>
    /// True as soon as any scar of this kind is found; duplicates in the list make no difference
    /// here.
    /// </summary>
    public bool HasScar(ScarKind kind)
    {
        for (int i = 0; i < Scars.Count; i++)
            if (Scars[i].Kind == kind) return true;
        return false;
    }
}

/// <summary>A demand on the table. ExpiresDay is the last day it can be answered.</summary>
public sealed class Encounter
{
    public string RecordId { get; set; } = "";
    /// <summary>The pact partner billed with a joint demand, or empty.</summary>
    public string PartnerId { get; set; } = "";
    public EncounterKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public List<EncounterOption> Options { get; set; } = new List<EncounterOption>();
    public int Day { get; set; }
    /// <summary>
    /// Computed as Day plus DemandDeadlineDays; the day tick auto-ignores the demand once the day
    /// passes this value.
    /// </summary>
    public int ExpiresDay { get; set; }
}

public sealed class EncounterOption
{
    public ResolutionKind Kind { get; set; }
    public string Label { get; set; } = "";
    public string Hint { get; set; } = "";
    /// <summary>
    /// QuotePending rewrites this and the hint from the player's current cash before the options
    /// are shown.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// What choosing the option takes from the player; Resolve rejects the answer when cash is
    /// below a positive cost.
    /// </summary>
    public float Cost { get; set; }
}

public sealed class ResolutionResult
{
    /// <summary>
    /// False means nothing in the ledger changed and Effects is empty.
    /// </summary>
    public bool Accepted { get; set; }
    public string Title { get; set; } = "";
    public string Narrative { get; set; } = "";
    public string LogLine { get; set; } = "";
    /// <summary>
    /// Changes for the game to apply: cash moves and relationship changes on named records.
    /// </summary>
    public List<Effect> Effects { get; set; } = new List<Effect>();
}

public sealed class Effect
{
    public EffectKind Kind { get; set; }
    /// <summary>
    /// For Cash, negative means the player pays and positive means the player gains; for
    /// relationship kinds, the change in relationship.
    /// </summary>
    public float Amount { get; set; }
    /// <summary>
    /// Left empty on Cash effects, which name no record.
    /// </summary>
    public string RecordId { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class EngineEvent
{
    public EngineEventKind Kind { get; set; }
    public string Text { get; set; } = "";
    public string SubText { get; set; } = "";
    public bool Toast { get; set; }
}

public sealed class DealObservation
{
    public string CustomerId { get; set; } = "";
    public int Day { get; set; }
    public bool Cancelled { get; set; }
    public bool HandoverByPlayer { get; set; }
    /// <summary>
    /// Defaults to 1, a full match, when the game reports nothing else.
    /// </summary>
    public float QuantityMatch { get; set; } = 1f;
    public float RelationshipDrop { get; set; }
    public int LowestQuality { get; set; }
    public int RequiredQuality { get; set; }
    public float Payment { get; set; }
    public int Units { get; set; }
    public string Drug { get; set; } = "";
}

public sealed class OfficerObservation
{
    public string OfficerId { get; set; } = "";
    public string Name { get; set; } = "";
    public OfficerIncident Kind { get; set; }
    public int Day { get; set; }
}

public sealed class WeaponChoice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Ranged { get; set; }
    public float Power { get; set; }
}

public sealed class ScarDefinition
{
    public ScarKind Kind { get; set; }
    public string Effect { get; set; } = "";
    public string Source { get; set; } = "";
}

public sealed class VendettaDefinition
{
    public VendettaKind Kind { get; set; }
}
