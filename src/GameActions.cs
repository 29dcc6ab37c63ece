/*
 * Applies the engine's effect list in order. Cash and relationship effects apply only when
 * HostOnly is off or this instance is the host; notifications apply only when the Notifications
 * setting is on. Records resolve to an NPC through the customer sensor first, then the officer
 * sensor. Normalised relationship values are scaled to the game's 0–5 range.
 */
using System;
using System.Collections.Generic;
using Schedule1Opps.Core;
using UnityEngine;

namespace Schedule1Opps
{
    // Turns engine effects into changes in the game. Customers are resolved inside the loaded scene
    // by id; one that isn't found simply produces no change.
    internal static class GameActions
    {
        public static void Apply(List<Effect> effects, PlayerSensor sensor, ModSettings settings)
        {
            if (effects == null || effects.Count == 0) return;

            // Evaluated once for the whole list, so every effect in one call sees the same host
            // decision.
            bool hostOk = !settings.HostOnly.Value || GameBridge.IsHost();

            for (int i = 0; i < effects.Count; i++)
            {
                Effect effect = effects[i];
                if (effect == null) continue;

                switch (effect.Kind)
                {
                    case EffectKind.Cash:
                        if (hostOk) ApplyCash(effect.Amount);
                        break;

                    // All three kinds apply the same kind of relative change.
                    case EffectKind.RelationshipChange:
                    case EffectKind.RecoveryRelation:
                    case EffectKind.RumourSpread:
                        if (hostOk) ChangeRelationship(sensor, effect.RecordId, effect.Amount);
                        break;

                    case EffectKind.SetRelationship:
                        if (hostOk) SetRelationship(sensor, effect.RecordId, effect.Amount);
                        break;

                    case EffectKind.Notification:
                        if (settings.Notifications.Value)
                            GameBridge.Notify("Schedule 1 Opps", effect.Text ?? "");
                        break;
                }

                // With debug logging on, every non-null effect is logged, including those skipped
                // for lacking host rights.
                if (settings.DebugLogging.Value)
                    Log("effect " + effect.Kind + " " + effect.RecordId + " " + effect.Amount + " (" + effect.Text + ")");
            }
        }

        private static void ApplyCash(float amount)
        {
            // Amounts under a cent are ignored.
            if (Math.Abs(amount) < 0.01f) return;

            Il2CppScheduleOne.Money.MoneyManager money =
                Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance;
            if (money == null) return;

            // Never drive the balance negative on a fine.
            float delta = amount;
            // A fine is capped at the current balance: with 30 cash, a fine of -50 becomes -30. A
            // zero or negative balance turns any fine into a no-op.
            if (delta < 0f)
            {
                float balance = money.cashBalance;
                delta = -Math.Min(-delta, Math.Max(0f, balance));
            }

            if (Math.Abs(delta) < 0.01f) return;

            money.ChangeCashBalance(delta, true, true);
            Log("cash " + delta.ToString("0"));
        }

        private static void ChangeRelationship(PlayerSensor sensor, string id, float normalisedDelta)
        {
            Il2CppScheduleOne.NPCs.NPC npc = NpcFor(sensor, id);
            if (npc == null) return;

            // A record with no NPC or no relation data is silently skipped, and a failing game
            // call is only logged.
            Il2CppScheduleOne.NPCs.Relation.NPCRelationData data = npc.RelationData;
            if (data == null) return;

            // Normalised deltas are small; the game expects its own 0-5 units.
            try { data.ChangeRelationship(normalisedDelta * 5f, GameBridge.IsHost()); }
            catch (Exception ex) { Log("relationship change failed for " + id + ": " + ex.Message); }
        }

        private static void SetRelationship(PlayerSensor sensor, string id, float normalisedValue)
        {
            Il2CppScheduleOne.NPCs.NPC npc = NpcFor(sensor, id);
            if (npc == null) return;

            Il2CppScheduleOne.NPCs.Relation.NPCRelationData data = npc.RelationData;
            if (data == null) return;

            try
            {
                // Clamped to 0–1 before scaling: 0.4 sets 2, 1.3 sets 5, and -0.2 sets 0.
                float scaled = Math.Max(0f, Math.Min(1f, normalisedValue)) * 5f;
                data.SetRelationship(scaled, GameBridge.IsHost());
            }
            catch (Exception ex) { Log("relationship set failed for " + id + ": " + ex.Message); }
        }

        /// <summary>
        /// Customers are looked up first; only ids the customer sensor doesn't know are tried
        /// against the mod's officer sensor, if one exists.
        /// </summary>
        private static Il2CppScheduleOne.NPCs.NPC NpcFor(PlayerSensor sensor, string id)
        {
            Il2CppScheduleOne.Economy.Customer customer = sensor.Find(id);
            if (customer != null) return customer.NPC;

            OppsMod mod = OppsMod.Instance;
            OfficerSensor officers = mod != null ? mod.Officers : null;
            return officers != null ? officers.Find(id) : null;
        }

        private static void Log(string message)
        {
            OppsMod.DebugLog(message);
        }
    }
}
