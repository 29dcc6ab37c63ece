/*
 * Drives the opps' daily cycle and every answer the player can give. TickDay advances LastDay once
 * per new day, settles an overdue demand as ignored, returns the dead, wakes quiet records, decays
 * grudges and may open a demand. BeginEncounter puts one Encounter in State.Pending, QuotePending
 * enables its options against current cash, and Resolve checks an answer before Answer applies it
 * and clears Pending. Gifts, cut-looses, bribes and robberies act on records directly. Each
 * returns a ResolutionResult whose Effects the caller applies, while the engine updates the
 * ledger, heat, log and Dirty itself.
 */
using System;
using System.Collections.Generic;

namespace Schedule1Opps.Core;

/// <summary>The day tick, demands, the player's answers, gifts, cut-looses, bribes and robberies.</summary>
public sealed partial class OppsEngine
{
    // Action heat, as the RULES tab prints it.
    private const float HeatTribute = -4f, HeatRefusal = 3f, HeatIgnored = 5f, HeatThreat = 2f,
        HeatFailedThreat = 5f, HeatTruce = -6f, HeatGift = -3f, HeatCutLoose = -3f, HeatRobbery = 4f;

    // ── Days ────────────────────────────────────────────────────────

    /// <summary>
    /// One game day: an expired demand is settled as ignored, the dead return, quiet spells end,
    /// grudges decay, pacts may form, queued watchers take free slots and, in ledger-only mode,
    /// the first due opp opens their demand.
    /// </summary>
    public void TickDay(int day, float cash, bool ledgerOnlyDemands)
    {
        // Repeated or earlier days do nothing. A jump from day 5 to day 8 runs this body once, so
        // days 6 and 7 get no separate decay pass.
        if (day <= State.LastDay) return;
        State.LastDay = day;
        Dirty = true;

        // Example: a demand opened on day 10 with a 2-day deadline expires on day 12 and is
        // answered as Ignore on the day-13 tick. Answer skips Resolve's checks, and the result is
        // kept in _autoResults.
        if (State.Pending != null && State.Pending.ExpiresDay < day)
            _autoResults.Add(Answer(ResolutionKind.Ignore, day, cash));

        // Iterates a snapshot, so changes made to Records during the pass cannot disturb the
        // enumeration.
        foreach (CustomerRecord r in State.Records.ToArray())
        {
            // Dead records skip waking and decay entirely until their ReturnDay arrives.
            if (r.Status == OppStatus.Dead)
            {
                if (r.ReturnDay <= day) Return(r, day);
                continue;
            }
            // A record woken here falls through and still gets this day's decay in the same pass.
            if (r.Status == OppStatus.Cowed && r.CowedUntilDay <= day) Wake(r, day, "got their nerve back");
            // The non-negative check keeps truce-dormant records (PacifiedUntilDay -1) pacified
            // indefinitely.
            if (r.Status == OppStatus.Pacified && r.PacifiedUntilDay >= 0 && r.PacifiedUntilDay <= day) Wake(r, day, "the peace ran out");
            // Turned records keep whatever grudges they hold without decay.
            if (r.Grudges.Count > 0 && r.Status != OppStatus.Turned)
            {
                Relieve(r, GrudgeDecayFor(r));
                AfterRelief(r, day);
            }
        }

        // With the default of 7, pacts are checked on days 7, 14, 21 and so on.
        if (day % Balance.PactCheckEveryDays == 0) TryPact(day);
        // Runs after decay, so slots freed by collapses this day can be filled at once.
        PromoteQueued(day);

        // Only opens a demand when none is pending, so at most one demand can open per tick.
        if (ledgerOnlyDemands && State.Pending == null)
        {
            CustomerRecord? due = NextVisit(day);
            if (due != null) BeginEncounter(due.Id, day, cash);
        }
    }

    private void Return(CustomerRecord r, int day)
    {
        // A StatusBeforeDeath of Dead falls back to Clean, so a returning record never stays dead.
        r.Status = r.StatusBeforeDeath == OppStatus.Dead ? OppStatus.Clean : r.StatusBeforeDeath;
        r.ReturnedDay = day;
        State.Stats.Returns++;
        // Only ranked records get the Revenant scar; a plain customer returns unmarked.
        if (r.Rank > 0) AddScar(r, ScarKind.Revenant, day);
        // A returning active opp cannot move on the day they return; the next day is the earliest.
        if (r.Status == OppStatus.Active) r.NextMoveDay = Math.Max(r.NextMoveDay, day + 1);
        Remember(r, day, "Came back from the dead.");
        Emit(EngineEventKind.Crossed, r.DisplayName + " is back from the dead.", "", true);
        AddLog(day, r.DisplayName + " came back from the dead.");
        Evaluate(r, day);
    }

    private void Wake(CustomerRecord r, int day, string why)
    {
        r.Status = OppStatus.Active;
        r.NextMoveDay = Math.Max(r.NextMoveDay, day);
        AddLog(day, r.DisplayName + " is active again: " + why + ".");
    }

    /// <summary>Every PactCheckEveryDays two active rank III+ opps may swear a blood pact.</summary>
    private void TryPact(int day)
    {
        var free = State.Records.FindAll(r => !r.IsPolice && r.Status == OppStatus.Active && r.Rank >= 3 && string.IsNullOrEmpty(r.PactWith));
        // The chance is only rolled when at least two candidates exist, so the random sequence
        // advances only then.
        if (free.Count < 2 || !Rng.Chance(Balance.PactChance)) return;
        CustomerRecord a = free[Rng.Range(0, free.Count)];
        // Removing the first pick guarantees the second is a different record.
        free.Remove(a);
        CustomerRecord b = free[Rng.Range(0, free.Count)];
        a.PactWith = b.Id;
        b.PactWith = a.Id;
        Remember(a, day, "Swore a blood pact with " + b.Name + ".");
        Remember(b, day, "Swore a blood pact with " + a.Name + ".");
        Emit(EngineEventKind.Pact, a.Name + " and " + b.Name + " swore a blood pact.", "Joint demands cost " + Mechanics.Multiplier(Balance.PactTributeMultiplier), true);
        AddLog(day, a.Name + " and " + b.Name + " swore a blood pact.");
    }

    /// <summary>Ends a pact; when one side was turned or cut, the other hardens: a scar and a rank.</summary>
    private void BreakPact(CustomerRecord r, int day, bool harden)
    {
        if (string.IsNullOrEmpty(r.PactWith)) return;
        CustomerRecord? partner = State.Find(r.PactWith);
        r.PactWith = "";
        // If the partner is no longer in the ledger, only this side's link is cleared.
        if (partner == null) return;
        partner.PactWith = "";
        // Without hardening both links are simply cleared; CutLoose calls this with hardening on.
        if (!harden) return;
        AddScar(partner, ScarKind.Bloodsworn, day);
        RankUp(partner, day, "their partner was cut loose");
    }

    // ── Visits ──────────────────────────────────────────────────────

    /// <summary>Visit chances the record has used up today (PostponeVisit).</summary>
    private static int UsedToday(CustomerRecord r, int day) { return r.VisitDeferralDay == day ? r.VisitDeferral : 0; }

    private bool Due(CustomerRecord r, int day)
    {
        // Due means ranked, Active, past NextMoveDay, and fewer than three visit chances used
        // today.
        return r.Rank > 0 && r.Status == OppStatus.Active && r.NextMoveDay <= day && UsedToday(r, day) < 3;
    }

    private CustomerRecord? NextDue(int day, bool police)
    {
        CustomerRecord? best = null;
        foreach (CustomerRecord r in State.Records)
        {
            if (r.IsPolice != police || !Due(r, day)) continue;
            // Fewest chances used today wins, then the earliest NextMoveDay; on a full tie the
            // earlier record in Records is kept. Example: A used 1 chance with NextMoveDay 3, B
            // used 0 with NextMoveDay 5, so B goes first.
            if (best == null || UsedToday(r, day) < UsedToday(best, day)
                || (UsedToday(r, day) == UsedToday(best, day) && r.NextMoveDay < best.NextMoveDay)) best = r;
        }
        return best;
    }

    /// <summary>The due active opp who should collect next, even one who still likes the player.</summary>
    public CustomerRecord? NextVisit(int day) { return NextDue(day, false); }

    /// <summary>The due officer with a grudge who should pay a visit next.</summary>
    public CustomerRecord? NextPoliceVisit(int day) { return NextDue(day, true); }

    /// <summary>
    /// n uses up that many of the record's three visit chances today, putting them behind the
    /// others due; once all three are used the visit moves to the next day.
    /// </summary>
    public void PostponeVisit(string id, int day, int n)
    {
        CustomerRecord? r = State.Find(id);
        if (r == null) return;
        // A count below 1 is taken as 1, and a new day starts from 0. Example: 1 chance used today
        // and n = 2 gives 3, which pushes NextMoveDay to tomorrow.
        r.VisitDeferral = UsedToday(r, day) + Math.Max(1, n);
        r.VisitDeferralDay = day;
        if (r.VisitDeferral >= 3) r.NextMoveDay = Math.Max(r.NextMoveDay, day + 1);
        Dirty = true;
    }

    /// <summary>Puts the record's demand on the table and announces it; null when none can start.</summary>
    public Encounter? BeginEncounter(string id, int day, float cash)
    {
        CustomerRecord? r = State.Find(id);
        // Only ranked, Active, non-police records can open a demand.
        if (r == null || r.IsPolice || r.Rank <= 0 || r.Status != OppStatus.Active) return null;
        // A second call for the record already on the table returns the same Encounter without
        // re-announcing it; any other record gets null.
        if (State.Pending != null) return State.Pending.RecordId == id ? State.Pending : null;
        CustomerRecord? partner = State.Find(r.PactWith);
        // A partner who is not Active, or is police, is ignored, and the demand becomes a solo
        // one.
        if (partner != null && (partner.Status != OppStatus.Active || partner.IsPolice)) partner = null;

        // Checked in this order: a rank 4 opp who just returned gets Return, not Ultimatum. With
        // OppThreshold 60, a grudge score below 30 makes a TruceOffer whatever the rank.
        EncounterKind kind = partner != null ? EncounterKind.PactStrikes
            : r.ReturnedDay >= 0 ? EncounterKind.Return
            : GrudgeScore(r) < Balance.OppThreshold / 2f ? EncounterKind.TruceOffer
            : r.Rank >= 4 ? EncounterKind.Ultimatum
            : r.Rank == 3 ? EncounterKind.Shakedown
            : EncounterKind.TributeDue;
        // A joint demand bills the sum of both partners' tributes.
        float tribute = TributeFor(r) + (partner != null ? TributeFor(partner) : 0f);
        var e = new Encounter { RecordId = r.Id, PartnerId = partner != null ? partner.Id : "", Kind = kind, Day = day, ExpiresDay = day + Balance.DemandDeadlineDays };
        string who = partner != null ? r.Name + " and " + partner.Name : r.Name;
        switch (kind)
        {
            case EncounterKind.PactStrikes: e.Title = who + " want " + Text.Money(tribute); e.Body = "Blood pact. They came together, and they bill together."; break;
            case EncounterKind.Return: e.Title = who + " wants " + Text.Money(tribute); e.Body = "Back from the dead, and still holding the grudge."; break;
            case EncounterKind.TruceOffer: e.Title = who + " is ready to talk"; e.Body = "The anger is cooling. Pay once and it goes quiet."; break;
            case EncounterKind.Ultimatum: e.Title = who + " wants " + Text.Money(tribute) + ". Last warning."; e.Body = "No more talking after this one."; break;
            case EncounterKind.Shakedown: e.Title = who + " wants " + Text.Money(tribute); e.Body = "They brought friends to make the point."; break;
            default: e.Title = who + " wants " + Text.Money(tribute); e.Body = "They remember every bad deal, and they want paying for it."; break;
        }
        e.Options.Add(new EncounterOption { Kind = ResolutionKind.Settle, Label = "Pay " + Text.Money(tribute), Cost = tribute });
        // Threaten is offered on every kind except joint pact demands and truce offers.
        if (kind != EncounterKind.PactStrikes && kind != EncounterKind.TruceOffer)
            e.Options.Add(new EncounterOption { Kind = ResolutionKind.Threaten, Label = "Threaten them", Hint = Mechanics.Percent(ThreatChance(r)) + " they back down (heat +2); otherwise heat +5 and it gets worse." });
        // The Heat +2 and +5 in the Threaten hint are written into the string and must be kept in
        // step with HeatThreat and HeatFailedThreat.
        if (kind == EncounterKind.Ultimatum || kind == EncounterKind.TruceOffer)
        {
            // A truce costs the tribute on a TruceOffer and double it on an Ultimatum: a 450
            // tribute means a 900 truce.
            float truce = kind == EncounterKind.TruceOffer ? tribute : tribute * 2f;
            e.Options.Add(new EncounterOption { Kind = ResolutionKind.Truce, Label = "Offer a truce (" + Text.Money(truce) + ")", Cost = truce });
        }
        // Refuse is always offered; its Heat +3 text is fixed and matches HeatRefusal.
        e.Options.Add(new EncounterOption { Kind = ResolutionKind.Refuse, Label = "Refuse", Hint = "Heat +3. " + Mechanics.VendettaEffect(r.Vendetta, Balance) });
        State.Pending = e;
        // Sets Enabled and the hints from the cash carried now, so options can be shown straight
        // away.
        QuotePending(cash);
        Emit(EngineEventKind.Surfaced, who + " came to collect.", e.Title, true);
        AddLog(day, who + " demanded " + Text.Money(tribute) + ", due by Day " + e.ExpiresDay + ".");
        Dirty = true;
        return e;
    }

    /// <summary>The demand on the table, its pay and truce options enabled and hinted by the cash the player carries now.</summary>
    public Encounter? QuotePending(float cash)
    {
        Encounter? e = State.Pending;
        CustomerRecord? r = e != null ? State.Find(e.RecordId) : null;
        // With no record behind the demand, the options are returned unchanged.
        if (e == null || r == null) return e;
        foreach (EncounterOption o in e.Options)
        {
            if (o.Kind == ResolutionKind.Settle)
            {
                o.Enabled = cash >= o.Cost;
                // The Heat -4 text is fixed and matches HeatTribute.
                o.Hint = o.Enabled ? "Heat -4. They leave you alone until their next move." : "You carry only " + Text.Money(cash) + ".";
            }
            else if (o.Kind == ResolutionKind.Truce)
            {
                string blocker = TruceBlocker(r);
                // TruceBlocker returns "open" when a truce is allowed; any other string is shown
                // to the player as the reason, and the option stays disabled.
                o.Enabled = blocker == "open" && cash >= o.Cost;
                o.Hint = blocker == "open" ? "Heat -6. They go dormant." : "Truce: " + blocker;
            }
        }
        return e;
    }

    // ── Answers ─────────────────────────────────────────────────────

    private static ResolutionResult Rejected(string title, string narrative)
    {
        return new ResolutionResult { Accepted = false, Title = title, Narrative = narrative, LogLine = narrative };
    }

    private static ResolutionResult Accepted(string title, string narrative, string logLine)
    {
        return new ResolutionResult { Accepted = true, Title = title, Narrative = narrative, LogLine = logLine };
    }

    /// <summary>A relationship effect; the expected reading moves with it, so the next scan does not mistake it for a new drop.</summary>
    private static void Touch(ResolutionResult result, CustomerRecord r, EffectKind kind, float amount)
    {
        result.Effects.Add(new Effect { Kind = kind, RecordId = r.Id, Amount = amount });
        // Clamped to [0, 1]: 0.95 plus 0.1 is stored as 1.
        r.LastKnownRelationship = Math.Max(0f, Math.Min(1f, r.LastKnownRelationship + amount));
    }

    private static void Pay(ResolutionResult result, float amount)
    {
        // Cash effects name no record; a negative amount means the player pays.
        result.Effects.Add(new Effect { Kind = EffectKind.Cash, Amount = amount });
    }

    /// <summary>Answers the demand on the table. A rejected answer (not an option, cash short) changes nothing.</summary>
    public ResolutionResult Resolve(ResolutionKind kind, int day, float cash)
    {
        Encounter? e = State.Pending;
        if (e == null) return Rejected("Nothing on the table", "There is no demand to answer.");
        // Ignore is never an option on the table, so it skips validation and reaches Answer with a
        // cost of 0.
        if (kind != ResolutionKind.Ignore)
        {
            EncounterOption? option = e.Options.Find(o => o.Kind == kind);
            if (option == null) return Rejected("Not an option", "That answer is not on the table.");
            if (option.Cost > 0f && cash < option.Cost) return Rejected("Not enough cash", "You carry " + Text.Money(cash) + "; they want " + Text.Money(option.Cost) + ".");
        }
        return Answer(kind, day, cash);
    }

    private ResolutionResult Answer(ResolutionKind kind, int day, float cash)
    {
        Encounter e = State.Pending!;
        // Pending is cleared before any outcome is applied, so the demand cannot be answered
        // twice. The record is expected to still exist.
        State.Pending = null;
        CustomerRecord r = State.Find(e.RecordId)!;
        CustomerRecord? partner = State.Find(e.PartnerId);
        var parties = partner != null ? new[] { r, partner } : new[] { r };
        EncounterOption? option = e.Options.Find(o => o.Kind == kind);
        float cost = option != null ? option.Cost : 0f;
        string who = partner != null ? r.Name + " and " + partner.Name : r.Name;
        ResolutionResult result;
        State.Stats.EncountersResolved++;
        switch (kind)
        {
            case ResolutionKind.Settle:
                result = Accepted("Paid", who + " took " + Text.Money(cost) + " and walked off.", who + " was paid " + Text.Money(cost) + ".");
                Pay(result, -cost);
                AddHeat(HeatTribute);
                State.Stats.CashPaid += cost;
                foreach (CustomerRecord p in parties)
                {
                    // A joint payment is credited evenly: 300 across two partners adds 150 to
                    // each.
                    p.TotalPaid += cost / parties.Length;
                    p.TimesSettled++;
                    // Paying clears any Interest bump and the Return flag, so the next demand is
                    // priced and worded afresh.
                    p.TributeBump = 0f;
                    p.ReturnedDay = -1;
                    p.NextMoveDay = day + Interval(p);
                    Touch(result, p, EffectKind.RecoveryRelation, 0.1f);
                    Remember(p, day, "Got paid " + Text.Money(cost / parties.Length) + ".");
                }
                break;
            case ResolutionKind.Threaten:
                // Only the lead record is rolled for and affected; Threaten is never offered on
                // joint demands.
                if (Rng.Chance(ThreatChance(r)))
                {
                    result = Accepted("They backed down", who + " looked at you for a long time, then left.", who + " was threatened into silence.");
                    AddHeat(HeatThreat);
                    r.Status = OppStatus.Cowed;
                    // Cowed for two move intervals: interval 5 on day 10 means quiet until day 20.
                    r.CowedUntilDay = day + Interval(r) * 2;
                    r.NextMoveDay = r.CowedUntilDay;
                    r.ReturnedDay = -1;
                    Remember(r, day, "Backed down from a threat.");
                }
                else
                {
                    // Half the tribute, passed through Round5, capped at the cash carried;
                    // negative cash counts as 0. Example: tribute 300 gives 150, but a player
                    // carrying 100 loses 100.
                    float taken = Math.Min(Math.Max(0f, cash), Round5(TributeFor(r) * 0.5f));
                    result = Accepted("It went wrong", who + " did not scare" + (taken > 0f ? " and took " + Text.Money(taken) + " off you." : "."), who + " called the bluff.");
                    if (taken > 0f) { Pay(result, -taken); State.Stats.CashTaken += taken; }
                    AddHeat(HeatFailedThreat);
                    AddGrudge(r, GrudgeKind.Refused, 15f, day, "Called your bluff.", true);
                    AddScar(r, ScarKind.Unafraid, day);
                    Strike(r, day, "a threat that failed");
                    r.NextMoveDay = day + Interval(r);
                    Touch(result, r, EffectKind.RelationshipChange, -0.1f);
                }
                break;
            case ResolutionKind.Truce:
                result = Accepted("A truce", who + " took " + Text.Money(cost) + " and called it even. For now.", who + " took a truce for " + Text.Money(cost) + ".");
                Pay(result, -cost);
                AddHeat(HeatTruce);
                State.Stats.CashPaid += cost;
                r.TotalPaid += cost;
                r.TimesSettled++;
                r.Status = OppStatus.Pacified;
                r.PacifiedUntilDay = -1;
                // Rank drops by one but never below RankFloorFor; PacifiedUntilDay -1 leaves them
                // dormant until something else changes their status.
                r.Rank = Math.Max(RankFloorFor(r), r.Rank - 1);
                r.ReturnedDay = -1;
                Touch(result, r, EffectKind.RecoveryRelation, 0.15f);
                Remember(r, day, "Took a truce.");
                Emit(EngineEventKind.Truce, who + " took a truce.", "", true);
                break;
            // Refuse and Ignore share this branch; each party takes its own grudge, strike and
            // relationship hit, and triggers its own vendetta.
            default:
                bool ignored = kind == ResolutionKind.Ignore;
                result = ignored
                    ? Accepted("Ignored", who + " waited past the deadline. They wrote it down.", who + "'s demand ran past Day " + e.ExpiresDay + "; counted as a refusal.")
                    : Accepted("Refused", who + " heard no. They will remember it.", who + " was refused.");
                AddHeat(ignored ? HeatIgnored : HeatRefusal);
                foreach (CustomerRecord p in parties)
                {
                    AddGrudge(p, GrudgeKind.Refused, 10f, day, ignored ? "You let the deadline pass." : "You told them no.", true);
                    Strike(p, day, ignored ? "an ignored demand" : "a refusal");
                    p.NextMoveDay = day + Interval(p);
                    p.ReturnedDay = -1;
                    Touch(result, p, EffectKind.RelationshipChange, -0.1f);
                    Vendetta(result, p, day, ignored);
                }
                break;
        }
        AddLog(day, result.LogLine);
        Dirty = true;
        return result;
    }

    /// <summary>Refusals, ignored deadlines and failed threats count; every second one since their last rank raises it.</summary>
    private void Strike(CustomerRecord r, int day, string why)
    {
        // The strike is counted before the check, so the second one raises rank at once.
        r.Strikes++;
        if (r.Strikes >= 2) RankUp(r, day, "two strikes, the last " + why);
    }

    /// <summary>What refusing or ignoring them does, by their vendetta.</summary>
    private void Vendetta(ResolutionResult result, CustomerRecord r, int day, bool ignored)
    {
        switch (r.Vendetta)
        {
            case VendettaKind.Gossip:
                // Any living customer but the source can hear the rumour, whatever their status.
                var listeners = State.Records.FindAll(x => x != r && !x.IsPolice && x.Status != OppStatus.Dead);
                float damage = RumorDamageFor(r, ignored);
                // Each listener hears at most once, and spreading stops early when there are fewer
                // listeners than the reach.
                for (int i = RumorReachFor(r); i > 0 && listeners.Count > 0; i--)
                {
                    CustomerRecord x = listeners[Rng.Range(0, listeners.Count)];
                    listeners.Remove(x);
                    Touch(result, x, EffectKind.RumourSpread, -damage);
                    Remember(x, day, "Heard a rumour about you from " + r.Name + ".");
                }
                break;
            case VendettaKind.Spite:
                AddGrudge(r, GrudgeKind.Spite, Balance.SpiteSeverity, day, "Spite.", true);
                break;
            case VendettaKind.Interest:
                // Bumps add up: two refusals at 0.25 make 0.5, until a settle clears it.
                r.TributeBump += Balance.InterestRate;
                break;
            default:
                AddHeat(Balance.LoudmouthHeat);
                break;
        }
    }

    /// <summary>The living, uncut customer opp a gift or a cut-loose can reach, or null.</summary>
    private CustomerRecord? CustomerOpp(string id)
    {
        CustomerRecord? r = State.Find(id);
        // Dead, turned, police and unranked records cannot be reached.
        return r == null || r.IsPolice || r.Rank <= 0 || r.Status == OppStatus.Dead || r.Status == OppStatus.Turned ? null : r;
    }

    /// <summary>A gift takes its amount from the player's cash, eases the grudge and pacifies them for a share of their interval.</summary>
    public ResolutionResult SendGift(string id, float amount, int day, float cash)
    {
        CustomerRecord? r = CustomerOpp(id);
        if (r == null) return Rejected("No gift", "They are not someone you can buy off.");
        if (amount <= 0f) return Rejected("No gift", "A gift has to be worth something.");
        if (cash < amount) return Rejected("Not enough cash", "You carry " + Text.Money(cash) + ".");
        // Ratio is gift over tribute, with the tribute floored at 1 so it never divides by zero.
        // Example: gift 100 against tribute 200 gives 0.5, so 10 points of relief before
        // GiftReliefScale, quiet for half an interval but at least one day, and a 0.05
        // relationship recovery.
        float ratio = amount / Math.Max(1f, TributeFor(r));
        var result = Accepted("Gift sent", r.Name + " took the " + Text.Money(amount) + ".", r.Name + " was sent a gift of " + Text.Money(amount) + ".");
        Pay(result, -amount);
        Relieve(r, ratio * 20f * GiftReliefScale(r));
        AddHeat(HeatGift);
        State.Stats.CashPaid += amount;
        r.TotalPaid += amount;
        r.Status = OppStatus.Pacified;
        r.PacifiedUntilDay = day + Math.Max(1, (int)Math.Round(Interval(r) * ratio));
        // A gift never brings a move forward; it only pushes NextMoveDay later.
        r.NextMoveDay = Math.Max(r.NextMoveDay, r.PacifiedUntilDay);
        DropDemand(r);
        Touch(result, r, EffectKind.RecoveryRelation, Math.Min(0.2f, 0.1f * ratio));
        Remember(r, day, "Got a gift of " + Text.Money(amount) + ".");
        AddLog(day, result.LogLine);
        // Runs after every other change, so whatever follows relief sees the pacified status and
        // the new timers.
        AfterRelief(r, day);
        return result;
    }

    /// <summary>Cut loose: a contact now, not a threat; a pact partner hardens and a queued watcher takes the slot.</summary>
    public ResolutionResult CutLoose(string id, int day)
    {
        CustomerRecord? r = CustomerOpp(id);
        if (r == null) return Rejected("Cannot cut loose", "They are not an opp you can cut loose.");
        var result = Accepted("Cut loose", r.Name + " is a contact now. They still buy; they stopped keeping count.", r.Name + " was cut loose.");
        r.Status = OppStatus.Turned;
        // Clearing grudges here also keeps the day tick from decaying anything for this record.
        r.Grudges.Clear();
        AddHeat(HeatCutLoose);
        // The partner hardens: the Bloodsworn scar and a rank.
        BreakPact(r, day, true);
        DropDemand(r);
        Touch(result, r, EffectKind.RecoveryRelation, 0.1f);
        Remember(r, day, "Cut loose.");
        Emit(EngineEventKind.CutLoose, r.Name + " was cut loose.", "", true);
        AddLog(day, result.LogLine);
        // Runs last, so the slot this opp held is free for a queued watcher.
        PromoteQueued(day);
        return result;
    }

    // ── Police ──────────────────────────────────────────────────────

    /// <summary>Pays an officer at the cuffs: his grudge grows, he learns the price, and an opp officer is pacified.</summary>
    public ResolutionResult PayBribe(string officerId, float cost, int day, float cash)
    {
        CustomerRecord? r = State.Find(officerId);
        if (r == null) return Rejected("No deal", "The officer is not in the ledger.");
        if (cash < cost) return Rejected("Not enough cash", "You carry " + Text.Money(cash) + "; he wants " + Text.Money(cost) + ".");
        var result = Accepted("Bribed", r.DisplayName + " took " + Text.Money(cost) + " and looked the other way.", r.DisplayName + " was bribed " + Text.Money(cost) + ".");
        Pay(result, -cost);
        State.Stats.BribesPaid++;
        State.Stats.CashPaid += cost;
        r.TotalPaid += cost;
        r.TimesSettled++;
        AddGrudge(r, GrudgeKind.Bought, 10f, day, "Took " + Text.Money(cost) + " to look away.", false);
        // The Bought grudge may make the officer an opp; only a ranked, Active officer is then
        // pacified, for one move interval.
        Evaluate(r, day);
        if (r.Rank > 0 && r.Status == OppStatus.Active)
        {
            r.Status = OppStatus.Pacified;
            r.PacifiedUntilDay = day + Interval(r);
        }
        AddLog(day, result.LogLine);
        return result;
    }

    /// <summary>A refused or timed-out offer: his grudge grows, and an opp officer's rank rises.</summary>
    public ResolutionResult RefuseBribe(string officerId, int day)
    {
        CustomerRecord? r = State.Find(officerId);
        if (r == null) return Rejected("No deal", "The officer is not in the ledger.");
        // The rank is read before the grudge is added: an officer who already held rank ranks up,
        // while any other officer is only re-evaluated.
        int rankBefore = r.Rank;
        AddGrudge(r, GrudgeKind.Refused, 15f, day, "You would not pay.", false);
        if (rankBefore > 0) RankUp(r, day, "a refused bribe");
        else Evaluate(r, day);
        var result = Accepted("Refused", r.DisplayName + " will remember that.", r.DisplayName + "'s price was refused.");
        AddLog(day, result.LogLine);
        return result;
    }

    // ── Robbery ─────────────────────────────────────────────────────

    /// <summary>
    /// A robbery at gunpoint: the player gains what was taken, the victim gets a Robbed grudge
    /// (base plus a share for emptying their pockets), loses relationship and raises heat.
    /// Robbing a paid-off or turned customer is a betrayal; two robberies of an opp raise their rank.
    /// </summary>
    public ResolutionResult RecordRobbery(string id, string name, float taken, float carried, int day)
    {
        // Ensure fetches or creates the customer's record, so a robbery of someone never seen
        // still lands in the ledger.
        CustomerRecord r = Ensure(id, name, false);
        var result = Accepted("Robbed", "You took " + Text.Money(taken) + " off " + r.DisplayName + ".", r.DisplayName + " was robbed of " + Text.Money(taken) + ".");
        Pay(result, taken);
        State.Stats.Robberies++;
        State.Stats.CashTaken += taken;
        // Paid off means Pacified, or Cowed after settling at least once; this is read before the
        // grudge changes anything.
        bool paidOff = r.Status == OppStatus.Pacified || (r.Status == OppStatus.Cowed && r.TimesSettled > 0);
        bool turned = r.Status == OppStatus.Turned;
        // Share of the victim's pockets taken, capped at 1. Example: 50 of 200 carried gives 0.25
        // and a severity of 25 + 20 × 0.25 = 30 at default tuning; nothing carried gives the base
        // 25.
        float share = carried > 0f ? Math.Min(1f, taken / carried) : 0f;
        AddGrudge(r, GrudgeKind.Robbed, Balance.RobberyBaseSeverity + Balance.RobberyShareSeverity * share, day,
            "Robbed of " + Text.Money(taken) + " at gunpoint.", !r.IsPolice);
        AddHeat(HeatRobbery);
        Touch(result, r, EffectKind.RelationshipChange, -0.15f);
        if (paidOff || turned)
        {
            // Robbing a turned record gives Burned, a paid-off one Betrayed, and either goes back
            // to Active with a fresh move interval.
            AddScar(r, turned ? ScarKind.Burned : ScarKind.Betrayed, day);
            r.Status = OppStatus.Active;
            r.NextMoveDay = day + Interval(r);
        }
        // Only ranked, living records count robberies, and the second raises rank; others are
        // re-evaluated against the new grudge instead.
        if (r.Rank > 0 && r.Status != OppStatus.Dead)
        {
            r.Robberies++;
            if (r.Robberies >= 2) RankUp(r, day, "robbed twice");
        }
        else Evaluate(r, day);
        Emit(EngineEventKind.Robbed, "You robbed " + r.DisplayName + " of " + Text.Money(taken) + ".", paidOff || turned ? "a betrayal" : "", true);
        AddLog(day, result.LogLine + (paidOff || turned ? " A betrayal." : ""));
        return result;
    }
}
