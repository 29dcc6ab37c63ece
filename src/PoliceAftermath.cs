/*
 * Links a player's attack on an NPC to that NPC's later death or knockout through Harmony
 * postfixes on NPCHealth. OnAttacked stores the attacker and the time for each health object;
 * OnDied and OnKnockedOut take and remove that entry, and OnRevived drops it. If the attack is at
 * most 30 seconds old and this game is the host, a victim who is an officer is written to the
 * engine as an incident. Then, when police pressure is above zero and the player is not already
 * pursued, a random roll against a chance from Mechanics decides whether LawManager receives an
 * assault or a deadly assault. Stale entries are pruned at most every 20 seconds, and only when a
 * new attack is stored.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Schedule1Opps.Core;
using UnityEngine;

namespace Schedule1Opps
{
    /// <summary>
    /// Remembers which player recently attacked an NPC (via
    /// <c>NPCHealth.NotifyAttackedByPlayer(Player)</c>). When that NPC then dies or is
    /// knocked out, officer incidents are recorded, and under police pressure the
    /// assault may be reported to the police by chance.
    /// </summary>
    internal static class PoliceAftermath
    {
        /// <summary>
        /// Report ignores attacks older than this, and the prune removes them.
        /// </summary>
        private const float AttackMemorySeconds = 30f;
        private const float PruneIntervalSeconds = 20f;

        // Fallback chance, and the floor used for police officers.
        private const float DefaultCallChance = 0.35f;
        private const float OfficerCallChance = 0.55f;

        private sealed class Attack
        {
            public Player Player;
            public float At;
        }

        /// <summary>
        /// Keyed by the Il2Cpp object pointer of the NPCHealth, so the attack and death hooks match
        /// on the same native object even when they get different managed wrappers. It holds at
        /// most one attack per NPC, and a later attack overwrites an earlier one.
        /// </summary>
        private static readonly Dictionary<IntPtr, Attack> Attacks =
            new Dictionary<IntPtr, Attack>();
        /// <summary>
        /// Starts at 0, so the first stored attack triggers a prune pass.
        /// </summary>
        private static float _nextPrune;

        /// <summary>Patch the attack, death, knockout and revive hooks, or say why not.</summary>
        internal static bool Install(Harmony harmony)
        {
            if (harmony == null) return false;
            try
            {
                var attacked = AccessTools.Method(typeof(NPCHealth),
                    "NotifyAttackedByPlayer", new[] { typeof(Player) });
                var die = AccessTools.Method(typeof(NPCHealth), "Die",
                    Type.EmptyTypes);
                var knockOut = AccessTools.Method(typeof(NPCHealth),
                    "KnockOut", Type.EmptyTypes);
                var revive = AccessTools.Method(typeof(NPCHealth), "Revive",
                    Type.EmptyTypes);
                // Names the first missing method in the order checked; if any method is missing,
                // none of the four is patched.
                string missing = attacked == null ? "NotifyAttackedByPlayer"
                    : die == null ? "Die"
                    : knockOut == null ? "KnockOut"
                    : revive == null ? "Revive" : null;
                if (missing != null)
                {
                    OppsMod.Log("Police hook missing: NPCHealth." + missing);
                    return false;
                }
                // Each postfix runs after the game's own method, and Harmony passes the patched
                // NPCHealth as __instance and the attacker through the parameter named player.
                harmony.Patch(attacked,
                    postfix: new HarmonyMethod(typeof(PoliceAftermath), "OnAttacked"));
                harmony.Patch(die,
                    postfix: new HarmonyMethod(typeof(PoliceAftermath), "OnDied"));
                harmony.Patch(knockOut,
                    postfix: new HarmonyMethod(typeof(PoliceAftermath), "OnKnockedOut"));
                harmony.Patch(revive,
                    postfix: new HarmonyMethod(typeof(PoliceAftermath), "OnRevived"));
                return true;
            }
            catch (Exception e)
            {
                OppsMod.Log("Police hooks could not be installed: " + e.Message);
                return false;
            }
        }

        private static void OnAttacked(NPCHealth __instance, Player player)
        {
            Remember(__instance, player);
        }

        private static void OnDied(NPCHealth __instance)
        {
            Report(__instance, lethal: true);
        }

        private static void OnKnockedOut(NPCHealth __instance)
        {
            Report(__instance, lethal: false);
        }

        private static void OnRevived(NPCHealth __instance)
        {
            Forget(__instance);
        }

        private static void Remember(NPCHealth health, Player player)
        {
            // Nothing is recorded until OppsMod.PoliceHookReady is true, so attacks made before
            // then cannot lead to a report.
            if (!OppsMod.PoliceHookReady) return;
            if (health == null || player == null) return;
            // Pruning happens only here, when an attack is stored; without new attacks, old
            // entries stay until a death, knockout or revive of that NPC removes them.
            PruneIfNeeded();
            Attacks[health.Pointer] = new Attack
            {
                Player = player,
                At = Time.unscaledTime
            };
        }

        /// <summary>
        /// Called on revive, so an attack stored before recovery is never paired with a later death
        /// or knockout.
        /// </summary>
        private static void Forget(NPCHealth health)
        {
            if (health == null) return;
            Attacks.Remove(health.Pointer);
        }

        private static void Report(NPCHealth health, bool lethal)
        {
            if (!OppsMod.PoliceHookReady) return;
            if (health == null) return;
            Attack attack;
            if (!Attacks.TryGetValue(health.Pointer, out attack)) return;
            // The entry is removed before the remaining checks, so the first death or knockout
            // after an attack uses it up, whether or not a report follows.
            Attacks.Remove(health.Pointer);
            if (attack.Player == null) return;
            // Example: attacked at 100 s and downed at 125 s passes; downed at 131 s returns here.
            if (Time.unscaledTime - attack.At > AttackMemorySeconds) return;

            OppsMod mod = OppsMod.Instance;
            // Only the host writes officer incidents or calls the police.
            if (mod == null || !GameBridge.IsHost()) return;

            // The officer ledger is written before the pressure check, so officer incidents are
            // recorded even when pressure is zero; a failure here is logged and the report still
            // goes on.
            try { ReportOfficer(health._npc, lethal); }
            catch (Exception e) { OppsMod.Log("[police] officer ledger write failed: " + e.Message); }

            // No pressure, no report.
            float pressure = mod.PolicePressure;
            if (pressure <= 0f) return;

            try
            {
                Player player = attack.Player;
                // Already a wanted run; piling a second report onto it is noise.
                if (player.CrimeData != null &&
                    player.CrimeData.CurrentPursuitLevel != PlayerCrimeData.EPursuitLevel.None)
                {
                    OppsMod.DebugLog("police report skipped: player is already being pursued");
                    return;
                }

                NPC victim = health._npc;
                string name = NameOf(victim);
                float baseChance = BaseCallChance(victim);
                // Combines the victim's base chance with the pressure and with whether the victim
                // died; a result of zero or less ends here without a log.
                float chance = Mechanics.PoliceReportChance(baseChance, pressure, lethal);
                if (chance <= 0f) return;

                // Random.value lies in 0..1, so the police are called only when the roll falls
                // below the chance; with a chance of 0.4, rolls from 0 up to just under 0.4 lead
                // to a call.
                if (UnityEngine.Random.value >= chance)
                {
                    Log(name + " went down; no report (" + Mathf.RoundToInt(chance * 100f) +
                        "% chance).");
                    return;
                }

                LawManager manager = LawManager.Instance;
                if (manager == null) return;
                // A death is reported as a DeadlyAssault and a knockout as an Assault.
                Crime crime = lethal ? (Crime)new DeadlyAssault() : (Crime)new Assault();

                manager.PoliceCalled(player, crime);

                Log(name + " went down; police were called (" +
                    Mathf.RoundToInt(chance * 100f) + "% chance, " +
                    (lethal ? "deadly assault" : "assault") + ").");
            }
            catch (Exception e)
            {
                OppsMod.Log("Police report failed: " + e);
            }
        }

        /// <summary>
        /// Only an NPC that casts to PoliceOfficer produces an incident; a failed cast, a missing
        /// mod, engine or officer registry, or an empty registered id ends here without logging.
        /// </summary>
        private static void ReportOfficer(NPC npc, bool lethal)
        {
            if (npc == null) return;
            PoliceOfficer officer;
            try { officer = npc.TryCast<PoliceOfficer>(); }
            catch { return; }
            if (officer == null) return;
            OppsMod mod = OppsMod.Instance;
            if (mod == null || mod.Engine == null || mod.Officers == null) return;
            int day = GameBridge.Day();
            // Register returns the officer's ledger id for today; the observation is filed under
            // that id.
            string id = mod.Officers.Register(officer, day);
            if (string.IsNullOrEmpty(id)) return;
            mod.Engine.ObserveOfficer(new OfficerObservation
            {
                OfficerId = id, Name = OfficerSensor.NameOf(officer),
                Kind = lethal ? OfficerIncident.Killed : OfficerIncident.KnockedOut,
                Day = day
            });
            Log(OfficerSensor.NameOf(officer) + (lethal ? " was killed" : " was put down") +
                "; the badge is keeping count.");
        }

        /// <summary>
        /// The victim's base chance to call the police: the customer data's
        /// CallPoliceChance when present, otherwise the default, and at least
        /// the officer chance for a police officer.
        /// </summary>
        internal static float BaseCallChance(NPC npc)
        {
            // Example: a customer with CallPoliceChance 0.2 keeps 0.2, an officer whose data gives
            // 0.2 gets 0.55, and an NPC with no Customer component or no data keeps 0.35.
            float chance = DefaultCallChance;
            if (npc == null) return chance;
            Customer customer = npc.GetComponent<Customer>();
            if (customer != null && customer.CustomerData != null)
                chance = customer.CustomerData.CallPoliceChance;
            if (npc.TryCast<PoliceOfficer>() != null)
                chance = Math.Max(chance, OfficerCallChance);
            return chance;
        }

        /// <summary>
        /// Runs at most once every 20 seconds. Keys are collected first and removed after the loop,
        /// because a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static void PruneIfNeeded()
        {
            float now = Time.unscaledTime;
            if (now < _nextPrune) return;
            _nextPrune = now + PruneIntervalSeconds;
            List<IntPtr> stale = null;
            foreach (KeyValuePair<IntPtr, Attack> pair in Attacks)
            {
                if (now - pair.Value.At <= AttackMemorySeconds) continue;
                if (stale == null) stale = new List<IntPtr>();
                stale.Add(pair.Key);
            }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++) Attacks.Remove(stale[i]);
        }

        /// <summary>
        /// Only FullName is tried here; an empty name, a throw or a null NPC all give the fixed
        /// label.
        /// </summary>
        private static string NameOf(NPC npc)
        {
            if (npc == null) return "The victim";
            try
            {
                string full = npc.FullName;
                if (!string.IsNullOrEmpty(full)) return full;
            }
            catch { /* fall through */ }
            return "The victim";
        }

        private static void Log(string message)
        {
            OppsMod.Log("[police] " + message);
        }
    }
}
