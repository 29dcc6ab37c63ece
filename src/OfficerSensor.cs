/*
 * Feeds police officers into the same engine observation that customers go through, by turning
 * each officer into a CustomerProfile flagged as police. Register records an officer by its ledger
 * id and observes it at once. Find later returns the same officer object for that id. Tick limits
 * the periodic Refresh to one run every two seconds of unscaled time. Failures while reading a
 * profile are caught and logged, never rethrown.
 */
using UnityEngine;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Police;
using Schedule1Opps.Core;

namespace Schedule1Opps
{
    /// <summary>
    /// Builds ledger profiles for cops. Police are not <c>Il2CppScheduleOne.Economy.CustomerData</c>,
    /// so they never pass through the drug-customer scanner; this sensor mirrors
    /// that scanner's profile shape and calls the same engine observation path.
    /// </summary>
    internal sealed partial class OfficerSensor
    {
        readonly OppsEngine _engine;
        /// <summary>
        /// Maps a ledger id to the officer object; Register overwrites the entry for an id with the
        /// newest instance.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, PoliceOfficer> _known =
            new System.Collections.Generic.Dictionary<string, PoliceOfficer>();
        /// <summary>
        /// Starts at zero, so the first Tick with a non-negative time scans at once.
        /// </summary>
        float _nextScan;

        public OfficerSensor(OppsEngine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Called while the mod is live. Refreshes the officers at most once every two seconds.
        /// </summary>
        public void Tick(float unscaledTime, int day)
        {
            if (unscaledTime < _nextScan)
            {
                return;
            }
            // The next deadline is set before Refresh runs, so a Refresh that throws still waits
            // the full two seconds before the next try.
            _nextScan = unscaledTime + 2f;
            Refresh(day);
        }

        /// <summary>
        /// Snapshots an officer that has just started, or is about to start, an arrest the
        /// player triggered. Returns the stable ledger id.
        /// </summary>
        public string Register(PoliceOfficer officer, int day)
        {
            if (officer == null)
            {
                // Callers get null both for a null officer and for one without an id, and must
                // handle it before using Find.
                return null;
            }
            var id = GameBridge.IdOfNpc(officer);
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // The officer is stored before it is observed, so Find still works even when reading
            // its profile fails.
            _known[id] = officer;
            Observe(officer, day, quiet: false);
            return id;
        }

        public PoliceOfficer Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            PoliceOfficer officer;
            return _known.TryGetValue(id, out officer) ? officer : null;
        }

        void Observe(PoliceOfficer officer, int day, bool quiet)
        {
            try
            {
                // BuildProfile throws when the officer has no id; the catch below absorbs that and
                // any engine failure.
                _engine.ObserveCustomer(BuildProfile(officer, day), day, true);
            }
            catch (System.Exception e)
            {
                // Periodic refreshes log only in debug mode, while a failed Register is always
                // logged.
                if (quiet) OppsMod.DebugLog("[police] officer refresh failed: " + e.Message);
                else OppsMod.Log("[police] officer profile read failed: " + e.Message);
            }
        }

        public static CustomerProfile BuildProfile(NPC npc, int day)
        {
            var id = GameBridge.IdOfNpc(npc);
            if (string.IsNullOrEmpty(id))
            {
                throw new System.InvalidOperationException("officer has no id");
            }
            float rawRelationship = 0f;
            // 0.5 is used as the neutral default when the NPC has no relation data.
            float normalized = 0.5f;
            NPCRelationData relation = npc.RelationData;
            if (relation != null)
            {
                rawRelationship = relation.RelationDelta;
                normalized = relation.NormalizedRelationDelta;
                if (normalized <= 0.0001f && rawRelationship > 0f)
                {
                    // Used when the normalised value reads as zero but the raw delta is positive.
                    // For example, raw 2.5 gives 2.5 / 5 = 0.5. The raw value itself is clamped to
                    // 0–5 below, so a negative delta is stored as 0.
                    normalized = rawRelationship / 5f;
                }
            }
            // Officers have no drug, spend or orders, so those fields are fixed at zero or empty
            // and standards at 3. IsPolice marks the profile for the engine.
            return new CustomerProfile
            {
                Id = id,
                Name = NameOf(npc),
                Drug = "",
                Standards = 3,
                Affinity = 0f,
                Addiction = 0f,
                Relationship = Mathf.Clamp01(normalized),
                RawRelationship = Mathf.Clamp(rawRelationship, 0f, 5f),
                WeeklySpend = 0f,
                OrdersPerWeek = 0,
                CompletedDeliveries = 0,
                Day = day,
                IsPolice = true,
            };
        }

        /// <summary>
        /// Tries FullName first, then first and last name joined and trimmed, then "An officer".
        /// For example, FirstName "Jo" with a null LastName gives "Jo". Any exception also yields
        /// the default.
        /// </summary>
        public static string NameOf(NPC npc)
        {
            if (npc == null)
            {
                return "An officer";
            }
            try
            {
                var full = npc.FullName;
                if (!string.IsNullOrEmpty(full))
                {
                    return full;
                }
                var joined = ((npc.FirstName ?? "") + " " + (npc.LastName ?? "")).Trim();
                return string.IsNullOrEmpty(joined) ? "An officer" : joined;
            }
            catch
            {
                return "An officer";
            }
        }
    }
}
