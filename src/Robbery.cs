/*
 * Robbery at gunpoint, on the host only. While the local player keeps a loaded firearm aimed at
 * the same living NPC within range, a hold timer runs on scaled time, so a paused game holds it
 * still. When it reaches the hold time, a share of the cash the NPC carries leaves its inventory
 * and the engine records the robbery; the engine's result carries the player's Cash effect, which
 * OppsMod applies. Under police pressure the victim may then report it as an assault. Letting go,
 * looking away, an empty gun, leaving range or opening the phone resets the hold, and DrawHint
 * shows its progress while it runs.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Schedule1Opps.Core;
using UnityEngine;

namespace Schedule1Opps
{
    internal static class Robbery
    {
        /// <summary>
        /// Native pointer of the NPC being held at gunpoint, or zero when no hold is running. A
        /// different aimed NPC starts the hold over.
        /// </summary>
        private static IntPtr _targetPointer = IntPtr.Zero;
        private static string _targetName = "";
        /// <summary>
        /// Scaled seconds the current hold has lasted; DrawHint reads it for the bar.
        /// </summary>
        private static float _held;
        /// <summary>
        /// The game day each NPC id was last robbed, for the once-per-day rule. ResetForLoad
        /// empties it.
        /// </summary>
        private static readonly Dictionary<string, int> LastRobbedDay = new Dictionary<string, int>();
        private static GUIStyle _hintStyle;
        private static GUIStyle _hintShadow;
        private static float _hintScale;

        /// <summary>
        /// Resets the hold. Called every frame the phone is open, and whenever the aim stops
        /// qualifying.
        /// </summary>
        internal static void Cancel()
        {
            _targetPointer = IntPtr.Zero;
            _targetName = "";
            _held = 0f;
        }

        internal static void ResetForLoad()
        {
            Cancel();
            LastRobbedDay.Clear();
        }

        /// <summary>
        /// Returns null on every frame where nothing was taken. The hold resets before the
        /// robbery fires, so holding on afterwards starts a fresh hold rather than firing again at
        /// once.
        /// </summary>
        internal static ResolutionResult Tick(OppsMod mod, OppsEngine engine, ModSettings settings)
        {
            if (engine == null || settings == null || !settings.RobberyEnabled.Value || !GameBridge.IsHost())
            {
                Cancel();
                return null;
            }

            Player player = Player.Local;
            NPC target = AimedTarget(player, settings);
            string id = target == null ? null : GameBridge.IdOfNpc(target);
            int day = GameBridge.Day();
            int lastDay;
            if (string.IsNullOrEmpty(id)
                || (settings.RobberyOncePerDay.Value && LastRobbedDay.TryGetValue(id, out lastDay) && lastDay == day))
            {
                Cancel();
                return null;
            }

            if (target.Pointer != _targetPointer)
            {
                Cancel();
                _targetPointer = target.Pointer;
                _targetName = NameOf(target);
            }

            _held += Time.deltaTime;
            if (_held < HoldSeconds(settings)) return null;

            string name = _targetName;
            Cancel();
            LastRobbedDay[id] = day;

            float carried;
            try { carried = target.Inventory.GetCashAmount(); }
            catch (Exception ex)
            {
                OppsMod.DebugLog("[robbery] cash read failed: " + ex.Message);
                return null;
            }
            // Example: $400 carried at 0.75 with a $2000 cap takes $300; $4000 carried takes $2000.
            float taken = Mathf.Min(carried * Mathf.Clamp(settings.RobberyCashFraction.Value, 0.05f, 1f),
                Mathf.Max(5f, settings.RobberyCashCap.Value));
            if (taken < 0.01f)
            {
                OppsMod.Log("[robbery] " + name + " had no cash on them.");
                return null;
            }

            // The transfer is real: when the NPC's inventory cannot give the cash up, nothing is
            // recorded and the player gains nothing.
            try { target.Inventory.RemoveCash(taken); }
            catch (Exception ex)
            {
                OppsMod.Log("[robbery] could not take the cash from " + name + ": " + ex.Message);
                return null;
            }

            ResolutionResult result = engine.RecordRobbery(id, name, taken, carried, day);
            OppsMod.Log("[robbery] took " + Text.Money(taken) + " of " + Text.Money(carried) + " from " + name + ".");
            if (mod != null && mod.PolicePressure > 0f)
            {
                Report(player, target, name, mod.PolicePressure);
            }
            return result;
        }

        /// <summary>
        /// The aimed NPC when the player holds a loaded firearm and the NPC is alive, conscious and
        /// within range; otherwise null. Any failed read counts as no target.
        /// </summary>
        private static NPC AimedTarget(Player player, ModSettings settings)
        {
            try
            {
                if (player == null || !IsLoadedFirearm(player.EquippedItem)) return null;
                NPC npc = player.AimTarget;
                if (npc == null) return null;
                if (npc.Health != null && (npc.Health.IsDead || npc.Health.IsKnockedOut)) return null;
                float range = Mathf.Clamp(settings.RobberyRange.Value, 0.5f, 20f);
                return Vector3.Distance(player.transform.position, npc.transform.position) <= range ? npc : null;
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("[robbery] aim read failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A firearm is an item whose equip handler is a ranged weapon, the same test OppWeapons
        /// makes first; it is loaded while its round count is above zero.
        /// </summary>
        private static bool IsLoadedFirearm(ItemInstance item)
        {
            ItemDefinition definition = item == null ? null : item.Definition;
            Equippable handler = definition == null ? null : definition.Equippable;
            if (handler == null || handler.TryCast<Equippable_RangedWeapon>() == null) return false;
            IntegerItemInstance rounds = item.TryCast<IntegerItemInstance>();
            return rounds != null && rounds.Value > 0;
        }

        /// <summary>
        /// Rolls the victim's police report the way PoliceAftermath does for a knockout: the
        /// victim's base chance under pressure, skipped while the player is already pursued, and
        /// reported as an assault.
        /// </summary>
        private static void Report(Player player, NPC victim, string name, float pressure)
        {
            try
            {
                if (player.CrimeData != null &&
                    player.CrimeData.CurrentPursuitLevel != PlayerCrimeData.EPursuitLevel.None)
                {
                    OppsMod.DebugLog("robbery report skipped: player is already being pursued");
                    return;
                }

                float chance = Mechanics.PoliceReportChance(PoliceAftermath.BaseCallChance(victim), pressure, lethal: false);
                if (chance <= 0f) return;
                if (UnityEngine.Random.value >= chance)
                {
                    OppsMod.Log("[robbery] " + name + " kept quiet (" + Mathf.RoundToInt(chance * 100f) + "% chance).");
                    return;
                }

                LawManager manager = LawManager.Instance;
                if (manager == null) return;
                manager.PoliceCalled(player, new Assault());
                OppsMod.Log("[robbery] " + name + " called the police (" + Mathf.RoundToInt(chance * 100f) + "% chance).");
            }
            catch (Exception e)
            {
                OppsMod.Log("[robbery] police report failed: " + e.Message);
            }
        }

        /// <summary>
        /// Draws the victim's name and a filling bar under the crosshair while a hold runs, and
        /// nothing while the phone is open.
        /// </summary>
        internal static void DrawHint(ModSettings settings, bool phoneOpen)
        {
            if (phoneOpen || _targetPointer == IntPtr.Zero || _held <= 0f) return;
            if (settings == null || !settings.RobberyEnabled.Value || !GameBridge.InGame()) return;

            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.4f);
            if (_hintStyle == null || Math.Abs(_hintScale - scale) > 0.01f) EnsureStyles(scale);

            string hint = "HOLD IT ON " + _targetName.ToUpperInvariant();
            Rect label = new Rect(Screen.width * 0.5f - 300f * scale, Screen.height * 0.62f, 600f * scale, 24f * scale);
            GUI.Label(new Rect(label.x + 1f, label.y + 1f, label.width, label.height), hint, _hintShadow);
            GUI.Label(label, hint, _hintStyle);

            float barWidth = 220f * scale;
            Rect back = new Rect(Screen.width * 0.5f - barWidth * 0.5f, label.y + 28f * scale, barWidth, 5f * scale);
            OppsDraw.Fill(back, new Color(0f, 0f, 0f, 0.65f));
            OppsDraw.Fill(new Rect(back.x, back.y, back.width * Mathf.Clamp01(_held / HoldSeconds(settings)), back.height),
                new Color(0.72f, 0.16f, 0.13f, 0.95f));
        }

        private static float HoldSeconds(ModSettings settings)
        {
            return Mathf.Clamp(settings.RobberyHoldSeconds.Value, 0.25f, 5f);
        }

        private static string NameOf(NPC npc)
        {
            try
            {
                string full = npc.FullName;
                if (!string.IsNullOrEmpty(full)) return full;
            }
            catch { }
            return "them";
        }

        private static void EnsureStyles(float scale)
        {
            _hintScale = scale;
            _hintStyle = new GUIStyle(GUI.skin.label);
            _hintStyle.alignment = TextAnchor.MiddleCenter;
            _hintStyle.fontSize = Mathf.RoundToInt(15f * scale);
            _hintStyle.fontStyle = FontStyle.Bold;
            _hintStyle.normal.textColor = new Color(0.94f, 0.90f, 0.82f, 0.99f);

            _hintShadow = new GUIStyle(_hintStyle);
            _hintShadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        }
    }
}
