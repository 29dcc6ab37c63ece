namespace Schedule1Opps.Core;

/// <summary>Where a record stands. Opps() lists Active, Cowed, Pacified, Dead and Turned opps; Watching() lists Watching and Queued.</summary>
public enum OppStatus
{
    /// <summary>A plain customer or officer with nothing held against the player.</summary>
    Clean,
    /// <summary>Keeping count: grudges below the opp threshold.</summary>
    Watching,
    /// <summary>Over the threshold while every opp slot is taken; promoted when one frees up.</summary>
    Queued,
    Active,
    /// <summary>Threatened into silence until CowedUntilDay.</summary>
    Cowed,
    /// <summary>Paid off until PacifiedUntilDay, or dormant when that is negative.</summary>
    Pacified,
    /// <summary>Dead until ReturnDay.</summary>
    Dead,
    /// <summary>Cut loose: a contact now, not a threat.</summary>
    Turned,
    /// <summary>An opp whose grudges decayed to nothing.</summary>
    Collapsed,
    /// <summary>A watcher whose grudges decayed to nothing.</summary>
    Expired,
}

public enum ResolutionKind { Settle, Refuse, Threaten, Truce, Ignore }

public enum EncounterKind { TributeDue, Ultimatum, Shakedown, Return, PactStrikes, TruceOffer }

/// <summary>What a result does to the game. GameActions applies every kind but Cash and Notification to a relationship.</summary>
public enum EffectKind { Cash, RelationshipChange, RecoveryRelation, SetRelationship, Notification, RumourSpread }

public enum EngineEventKind { Watching, Escalated, Surfaced, Crossed, Pact, Truce, CutLoose, Dissolved, Scar, Robbed, PoliceNoticed }

public enum OfficerIncident { KnockedOut, Killed }

public enum Archetype { Connoisseur, Fiend, HighRoller, Regular, OldHand, Drifter }

public enum ScarKind { Betrayed, Burned, Revenant, Unafraid, Bloodsworn }

public enum GrudgeKind { Shorted, BadProduct, StoodUp, Soured, Died, Robbed, Refused, KnockedOut, Killed, Bought, Spite }

public enum VendettaKind { Gossip, Spite, Interest, Loudmouth }
