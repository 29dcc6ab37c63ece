/*
 * Every 1.5 seconds of unscaled time, this rebuilds a map of the game's customers keyed by id,
 * turns each one into a core customer profile and passes it to the engine, then reports each
 * customer death once. Tick drives Scan. Scan fills _live, which Find and LiveCustomers read until
 * the next scan replaces it. BuildProfile falls back to defaults when a read is missing or throws,
 * and clamps every value into the profile's range. A death is reported once per dead spell: the id
 * stays in _deadReported until a scan sees that customer alive again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Schedule1Opps.Core;
using UnityEngine;
using CoreCustomerProfile = Schedule1Opps.Core.CustomerProfile;
using OfficerIncident = Schedule1Opps.Core.OfficerIncident;
using OfficerObservation = Schedule1Opps.Core.OfficerObservation;

namespace Schedule1Opps
{
    /// <summary>
    /// Periodically reads the game's customers into engine profiles and
    /// reports customer deaths to the engine.
    /// </summary>
    internal sealed class PlayerSensor
    {
        private readonly OppsEngine _engine;
        /// <summary>
        /// Unscaled time of the next allowed scan; it starts at 0, so the first Tick scans at once.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// Rebuilt from scratch on every scan, so it holds only customers from the latest
        /// GameBridge.Customers call that have a non-empty id.
        /// </summary>
        private readonly Dictionary<string, Customer> _live = new Dictionary<string, Customer>();
        /// <summary>
        /// Ids whose death has already gone to the engine; an id leaves this set when a scan sees
        /// that customer alive, so a later death is reported again.
        /// </summary>
        private readonly HashSet<string> _deadReported = new HashSet<string>();

        public PlayerSensor(OppsEngine engine) { _engine = engine; }

        public IEnumerable<Customer> LiveCustomers
        {
            // Returns the live dictionary's values directly, so the sequence changes when the next
            // scan clears and refills the dictionary.
            get { return _live.Values; }
        }

        /// <summary>Resolve a customer id seen in the most recent scan; null if gone.</summary>
        public Customer Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Customer c;
            return _live.TryGetValue(id, out c) ? c : null;
        }

        /// <summary>Called every frame; scans the customers about every 1.5 seconds.</summary>
        public void Tick(float unscaledTime, int day)
        {
            // Example: a scan at 10.0 sets the next scan to 11.5; ticks from 10.2 to 11.4 return
            // here, and the tick at 11.5 scans.
            if (unscaledTime < _nextScan) return;
            _nextScan = unscaledTime + 1.5f;
            Scan(day);
        }

        private void Scan(int day)
        {
            // Clearing first stops customers that left the game from resolving through Find.
            _live.Clear();
            List<Customer> customers = GameBridge.Customers();
            for (int i = 0; i < customers.Count; i++)
            {
                Customer customer = customers[i];
                string id = GameBridge.IdOf(customer);
                if (string.IsNullOrEmpty(id)) continue;
                // The customer is stored before its profile is read, so a customer whose profile
                // fails can still be found.
                _live[id] = customer;

                // Guard so one odd NPC cannot abort the scan.
                try
                {
                    CoreCustomerProfile profile = BuildProfile(customer, day);
                    _engine.ObserveCustomer(profile, day, false);
                }
                catch (Exception ex)
                {
                    OppsMod.Log("Profile read failed for " + id + ": " + ex.Message);
                    // A failed profile also skips the death check for this customer on this scan,
                    // which leaves its _deadReported state unchanged.
                    continue;
                }

                if (GameBridge.CustomerDead(customer))
                {
                    // HashSet.Add returns false for an id already in the set, so the engine hears
                    // of each death only once.
                    if (_deadReported.Add(id))
                    {
                        // This default of 3 stands when the NPC or its health is missing, when the
                        // read throws, or when the revive days are zero or fewer.
                        int reviveDays = 3;
                        try
                        {
                            NPC npc = customer.NPC;
                            if (npc != null && npc.Health != null &&
                                npc.Health._daysToRevive > 0)
                            {
                                reviveDays = npc.Health._daysToRevive;
                            }
                        }
                        catch (Exception ex) { OppsMod.Log("Revive-day read failed for " + id + ": " + ex.Message); }
                        _engine.ObserveDeath(id, day, reviveDays);
                    }
                }
                else
                {
                    // Seeing the customer alive re-arms the report for its next death.
                    _deadReported.Remove(id);
                }
            }
        }

        /// <summary>
        /// Throws when the customer has no NPC or no id, and Scan catches that; every other missing
        /// or failing read falls back to a default instead of throwing.
        /// </summary>
        public static CoreCustomerProfile BuildProfile(Customer customer, int day)
        {
            NPC npc = customer.NPC;
            if (npc == null) throw new InvalidOperationException("customer has no NPC");
            string id = GameBridge.IdOf(customer);
            if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("customer has no id");

            string name = SafeName(npc);
            // These defaults stand when CustomerData is null: standards 2, and zero spend and zero
            // orders.
            int standards = 2;
            float minSpend = 0f;
            float maxSpend = 0f;
            int minOrders = 0;
            int maxOrders = 0;
            CustomerData data = customer.CustomerData;
            if (data != null)
            {
                standards = (int)data.Standards;
                minSpend = data.MinWeeklySpend;
                maxSpend = data.MaxWeeklySpend;
                minOrders = data.MinOrdersPerWeek;
                maxOrders = data.MaxOrdersPerWeek;
            }

            // Example: a raw value of 0.4 stays 0.4, 3 becomes 0.6, 7 becomes 1, and a negative
            // value becomes 0; a read that throws leaves 0.
            float addictionRaw = 0f;
            try { addictionRaw = customer.CurrentAddiction; }
            catch { }
            // Values up to 1 are used as they are; larger values are scaled from 0..5.
            float addiction = addictionRaw <= 1f
                ? Math.Max(0f, addictionRaw)
                : Math.Min(addictionRaw / 5f, 1f);

            float relation = 0f;
            float normalRelation = 0f;
            NPCRelationData rel = npc.RelationData;
            if (rel != null)
            {
                relation = rel.RelationDelta;
                normalRelation = rel.NormalizedRelationDelta;

                // When the normalized accessor reports 0 but the delta is positive,
                // reconstruct the value from the delta.
                if (normalRelation <= 0.0001f && relation > 0f)
                    normalRelation = relation / 5f;
            }
            // Example: a delta of 2 with a normalized value of 0 gives 0.4; a delta of 6 would
            // give 1.2, which this clamp cuts to 1.
            normalRelation = Math.Max(0f, Math.Min(1f, normalRelation));

            int completed = 0;
            try { completed = customer.CompletedDeliveries; }
            catch { }

            // Midpoint of the weekly spend range: 100 and 300 give 200. Orders below use integer
            // division, so 1 and 2 average to 1.
            float spend = (minSpend + maxSpend) * 0.5f;
            // Affinity is always 0 here; Standards is clamped to 0..4 and RawRelationship to 0..5.
            return new CoreCustomerProfile
            {
                Id = id,
                Name = name,
                Drug = BestDrug(customer),
                Standards = Math.Max(0, Math.Min(4, standards)),
                Affinity = 0f,
                Addiction = addiction,
                Relationship = normalRelation,
                RawRelationship = Math.Max(0f, Math.Min(5f, relation)),
                WeeklySpend = Math.Max(0f, spend),
                OrdersPerWeek = Math.Max(0, (minOrders + maxOrders) / 2),
                CompletedDeliveries = Math.Max(0, completed),
                Day = day
            };
        }

        /// <summary>
        /// Uses FullName first, then the first and last names joined; an empty result or any throw
        /// gives the fixed placeholder.
        /// </summary>
        private static string SafeName(NPC npc)
        {
            try
            {
                string full = npc.FullName;
                if (!string.IsNullOrEmpty(full)) return full;
                string first = npc.FirstName, last = npc.LastName;
                // Trim removes the joining space when either part is empty.
                string joined = (first + " " + last).Trim();
                return string.IsNullOrEmpty(joined) ? "Unnamed customer" : joined;
            }
            catch { return "Unnamed customer"; }
        }

        /// <summary>
        /// BestDrug compares only these six types, and in this order.
        /// </summary>
        private static readonly EDrugType[] Drugs =
        {
            EDrugType.Marijuana, EDrugType.Methamphetamine, EDrugType.Cocaine,
            EDrugType.MDMA, EDrugType.Shrooms, EDrugType.Heroin
        };

        /// <summary>The substance the customer currently has the highest affinity for.</summary>
        private static string BestDrug(Customer customer)
        {
            // Marijuana is the result when there is no affinity data or every lookup throws;
            // because the test is strictly greater, a tie keeps the earlier drug in the Drugs
            // order.
            EDrugType best = EDrugType.Marijuana;
            float bestValue = float.MinValue;
            try
            {
                CustomerAffinityData affinity = customer.currentAffinityData;
                if (affinity != null)
                {
                    for (int i = 0; i < Drugs.Length; i++)
                    {
                        float value;
                        // A lookup that throws skips only that drug.
                        try { value = affinity.GetAffinity(Drugs[i]); }
                        catch { continue; }
                        if (value > bestValue) { bestValue = value; best = Drugs[i]; }
                    }
                }
            }
            catch { /* no affinity data yet */ }
            return best.ToString();
        }
    }
}
