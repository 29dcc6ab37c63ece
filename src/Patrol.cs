/*
 * Two static classes run police encounters from per-frame Tick calls and share only the engine,
 * the officer sensor and the settings. PoliceBribe watches the local player's pursuit while it is
 * at the Arresting level. Once arrest progress passes a small threshold it makes a single roll for
 * that pursuit. On success it keeps resetting the meter, lets the HoldArrest prefix decide whether
 * Arrest_Server runs, shows the prompt through DrawHint, and settles the offer through the engine
 * on a key press or a timeout. PoliceVisit picks a scheduled officer, warps him within reach if
 * needed and walks him to the player, who is then spoken to and body-searched. A search that finds
 * something calls back into PoliceBribe through the ConcludeSearch postfix, which makes that
 * officer's next offer certain. Install must run with a Harmony instance before either hook can
 * act.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using Schedule1Opps.Core;
using UnityEngine;

namespace Schedule1Opps
{
    internal static partial class PoliceBribe
    {
        /// <summary>
        /// Length of the answer window, and also the divisor for the HUD bar: with 4.5 s of the 9 s
        /// left, the bar is drawn half full.
        /// </summary>
        private const float OfferSeconds = 9.0f;

        // Re-assert the held meter at this rate while the offer is open.
        private const float HoldInterval = 0.1f;

        // Below this nothing is armed yet: the engine still has a moment to end
        // the pursuit on its own before money changes hands.
        private const float MinimumProgress = 0.06f;
        /// <summary>
        /// While no offer is open, arrest progress is read at most twice a second.
        /// </summary>
        private const float ProgressPollInterval = 0.5f;

        /// <summary>
        /// True from a successful TryOffer until Clear; it gates UpdateOffer and DrawHint.
        /// </summary>
        private static bool _offering;
        private static string _officerId = "";
        private static string _officerName = "";
        private static IntPtr _playerPointer = IntPtr.Zero;
        /// <summary>
        /// The contraband mark written by ArmContraband and read by TryOffer. Clear wipes it, so
        /// any offer that is closed or aborted also drops a pending mark.
        /// </summary>
        private static string _forcedOfficerId = "";
        private static float _forcedAt;
        private static float _cost;
        /// <summary>
        /// _deadline is the normal timeout checked in UpdateOffer. _hardDeadline is set 18 s later
        /// and is checked first in TickCore. Example: an offer opened at t=100 has deadline 109 and
        /// hard deadline 127.
        /// </summary>
        private static float _deadline;
        private static float _hardDeadline;
        /// <summary>
        /// Allows one roll per pursuit. Clear leaves it alone; only leaving the Arresting level,
        /// losing the player or crime data, or ResetForLoad resets it.
        /// </summary>
        private static bool _offeredThisPursuit;
        private static float _nextHold;
        private static float _nextProgressPoll;
        /// <summary>
        /// The last arrest progress read, used for the threshold test and the log line.
        /// </summary>
        private static float _progress;
        private static string _hint = "";
        private static string _keys = "";
        /// <summary>
        /// The styles are cached and rebuilt by EnsureStyles when the screen scale changes by more
        /// than 0.01.
        /// </summary>
        private static GUIStyle _hintStyle;
        private static GUIStyle _hintShadow;
        private static GUIStyle _keyStyle;
        private static float _hintScale;

        /// <summary>
        /// A null Harmony instance, a missing Arrest_Server or a thrown exception returns false. A
        /// missing ConcludeSearch only logs, and the result is still true.
        /// </summary>
        internal static bool Install(HarmonyLib.Harmony harmony)
        {
            if (harmony == null) return false;
            try
            {
                // AccessTools looks the method up by name and returns null when there is no match.
                var original = AccessTools.Method(typeof(global::Il2CppScheduleOne.PlayerScripts.Player), "Arrest_Server");
                if (original == null)
                {
                    OppsMod.Log("[bribe] Player.Arrest_Server was not found; an offer can still hold the meter, but a completed arrest may not be interruptible.");
                    return false;
                }
                // The arrest hook is patched first. If that Patch throws, the catch returns false
                // before ConcludeSearch is ever patched.
                harmony.Patch(original,
                    prefix: new HarmonyMethod(typeof(PoliceBribe), nameof(HoldArrest)));
                var conclude = AccessTools.Method(typeof(global::Il2CppScheduleOne.NPCs.Behaviour.BodySearchBehaviour), "ConcludeSearch");
                if (conclude != null)
                {
                    harmony.Patch(conclude,
                        postfix: new HarmonyMethod(typeof(PoliceBribe), nameof(OnSearchConcluded)));
                }
                else
                {
                    OppsMod.Log("[bribe] BodySearchBehaviour.ConcludeSearch was not found; contraband still goes through the normal arrest roll.");
                }
                return true;
            }
            catch (Exception ex)
            {
                OppsMod.Log("[bribe] arrest hook could not be installed: " + ex.Message);
                return false;
            }
        }

        // Nothing here takes money or moves anything: it remembers one officer
        // for a minute, and only for the arrest that follows.
        private static void OnSearchConcluded(global::Il2CppScheduleOne.NPCs.Behaviour.BodySearchBehaviour __instance, bool clear)
        {
            // A clear search found nothing, so only a failed search goes on to mark the officer;
            // __instance is the searching behaviour that Harmony passes in.
            if (clear || __instance == null) return;
            // A failure to read the officer is only debug-logged, so the game's own ConcludeSearch
            // result stands.
            try { ArmContraband(__instance.officer); }
            catch (Exception ex) { OppsMod.DebugLog("[bribe] search result read failed: " + ex.Message); }
        }

        /// <summary>
        /// Marks an officer only if he has an id and an engine record with a non-zero Rank. A new
        /// mark overwrites the previous one, so at most one officer is marked at a time.
        /// </summary>
        internal static void ArmContraband(global::Il2CppScheduleOne.Police.PoliceOfficer officer)
        {
            if (officer == null) return;
            var mod = OppsMod.Instance;
            if (mod == null || mod.Engine == null) return;
            var id = GameBridge.IdOfNpc(officer);
            if (string.IsNullOrEmpty(id)) return;
            var record = mod.Engine.State.Find(id);
            if (record == null || record.Rank == 0) return;

            _forcedOfficerId = id;
            // Unscaled time, so the 60 s window that TryOffer checks does not stretch with time
            // scale.
            _forcedAt = Time.unscaledTime;
            OppsMod.Log("[bribe] contraband found by " + OfficerSensor.NameOf(officer) + "; he will name a price.");
        }

        // --- the offer ------------------------------------------------------

        private static bool HoldArrest(global::Il2CppScheduleOne.PlayerScripts.Player __instance)
        {
            // A Harmony prefix that returns false skips the original method, so Arrest_Server runs
            // only while IsHeld reports false for this player.
            return !IsHeld(__instance);
        }

        /// <summary>
        /// Clear alone does not reset the per-pursuit flag or the progress; a load needs both
        /// cleared so the next arrest can roll again.
        /// </summary>
        internal static void ResetForLoad()
        {
            Clear();
            _offeredThisPursuit = false;
            _progress = 0f;
        }

        // --- decision -------------------------------------------------------

        internal static void Tick(OppsEngine engine, OfficerSensor officers, ModSettings settings)
        {
            // Everything from the engine and the game is caught here so a missing
            // member can never take the mod down; the failure mode is "no offer,
            // the arrest proceeds normally".
            try { TickCore(engine, officers, settings); }
            catch (Exception ex)
            {
                // Clear drops the offer and the contraband mark; _offeredThisPursuit stays set, so
                // the same pursuit does not roll a second time.
                OppsMod.Log("[bribe] offer aborted: " + ex.Message);
                Clear();
            }
        }

        /// <summary>
        /// The checks run in a fixed order: hard deadline, settings, host, local player and crime
        /// data, pursuit level, arrested. Only after all of them does it update an open offer or
        /// consider a new one.
        /// </summary>
        private static void TickCore(OppsEngine engine, OfficerSensor officers, ModSettings settings)
        {
            // The test for greater than zero is needed because Clear sets the hard deadline to 0
            // whenever no offer is open. This path only clears and does not record a refusal with
            // the engine.
            if (_offering && _hardDeadline > 0f && Time.unscaledTime > _hardDeadline)
            {
                // Ticking stopped while we held the meter. Resume the arrest
                // rather than letting it freeze forever.
                Clear();
                OppsMod.Log("[bribe] the offer expired while nothing was ticking; the arrest continues.");
                return;
            }

            if (engine == null || officers == null || settings == null) return;
            if (!settings.Enabled.Value || !settings.CopBribes.Value)
            {
                if (_offering) Clear();
                return;
            }
            // Offers run only on the host; a non-host that somehow holds an open offer drops it.
            if (!GameBridge.IsHost())
            {
                if (_offering) Clear();
                return;
            }

            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            var crime = player != null ? player.CrimeData : null;
            if (player == null || crime == null)
            {
                if (_offering) Clear();
                _offeredThisPursuit = false;
                return;
            }

            // Any level other than Arresting resets the per-pursuit state. A chase that falls back
            // from Arresting and returns to it therefore gets a fresh roll.
            if (crime.CurrentPursuitLevel != Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.Arresting)
            {
                if (_offering) Clear();
                _offeredThisPursuit = false;
                _progress = 0f;
                return;
            }

            // If reading IsArrested throws, the player is treated as not arrested.
            var arrested = false;
            try { arrested = player.IsArrested; } catch { }
            // Once the arrest has landed, an open offer is dropped, but the per-pursuit flag stays
            // set.
            if (arrested)
            {
                if (_offering) Clear();
                return;
            }

            if (_offering)
            {
                UpdateOffer(engine, crime, settings);
                return;
            }

            if (_offeredThisPursuit) return; // one offer per pursuit

            var now = Time.unscaledTime;
            // Polling uses unscaled time, so with a 0.5 s interval a read happens at most twice
            // per real second.
            if (now < _nextProgressPoll) return;
            _nextProgressPoll = now + ProgressPollInterval;

            // A failed read returns before the flag is set, so the next poll simply tries again.
            try { _progress = crime.CurrentArrestProgress; }
            catch { return; }
            // With a threshold of 0.06, a progress of 0.04 waits and 0.07 goes on to the roll.
            if (_progress < MinimumProgress) return;

            // One shot at this pursuit whether or not the offer is made, so a
            // person he ignored once is ignored for the rest of the chase.
            _offeredThisPursuit = true;
            // The flag is already set at this point, so every early return inside TryOffer also
            // uses up this pursuit's only chance.
            TryOffer(engine, officers, settings, player, crime);
        }

        private static void TryOffer(OppsEngine engine, OfficerSensor officers, ModSettings settings,
                                     global::Il2CppScheduleOne.PlayerScripts.Player player,
                                     global::Il2CppScheduleOne.PlayerScripts.PlayerCrimeData crime)
        {
            global::Il2CppScheduleOne.Police.PoliceOfficer arresting = null;
            // The crime data's nearest active officer is treated as the arresting officer; a
            // failed read leaves it null.
            try { arresting = crime.NearestActivePoliceOfficer; }
            catch (Exception ex) { OppsMod.DebugLog("[bribe] nearest officer read failed: " + ex.Message); }
            if (arresting == null)
            {
                OppsMod.Log("[bribe] the arresting officer could not be read; the arrest proceeds.");
                return;
            }

            var day = GameBridge.Day();
            // Registering returns the officer's id; an empty id ends the attempt, and the pursuit
            // flag is already spent.
            var officerId = officers.Register(arresting, day);
            if (string.IsNullOrEmpty(officerId)) return;

            var record = engine.State.Find(officerId);
            if (record == null)
            {
                OppsMod.Log("[bribe] " + OfficerSensor.NameOf(arresting) + " has no ledger record yet.");
                return;
            }

            // The mark applies only to the same officer and only within 60 s of unscaled time. A
            // mark for a different officer is left in place.
            var forced = !string.IsNullOrEmpty(_forcedOfficerId) && _forcedOfficerId == officerId
                         && Time.unscaledTime - _forcedAt <= 60f;

            // A marked officer always offers. Otherwise the percent setting is divided by 100 and
            // clamped to 0..1, so a setting of 150 becomes 1, before it goes to
            // Mechanics.BribeChance together with the officer's rank.
            var chance = forced ? 1f : Mechanics.BribeChance(Mathf.Clamp01(settings.BribeChance.Value / 100f), record.Rank);
            var roll = UnityEngine.Random.value;
            // An offer needs roll < chance: with a chance of 0.25, a roll of 0.31 keeps him to the
            // job and a roll of 0.12 goes on.
            if (!forced && roll >= chance)
            {
                OppsMod.DebugLog("[bribe] " + OfficerSensor.NameOf(arresting) + " kept to the job (" + Mathf.RoundToInt(chance * 100f) + "% chance).");
                return;
            }

            var cost = engine.BribeFor(record);
            // No offer is made for a price below 1 or above the cash on hand. Example: a price of
            // 500 with 420 carried is logged and the arrest proceeds.
            if (cost < 1f || GameBridge.Cash() < cost)
            {
                OppsMod.Log("[bribe] " + OfficerSensor.NameOf(arresting) + " named " + Text.Money(cost) + ", more than you carry. The arrest proceeds.");
                return;
            }

            // The contraband mark is used up only once an offer actually opens.
            _forcedOfficerId = "";
            _forcedAt = 0f;
            _offering = true;
            _playerPointer = player.Pointer;
            _officerId = officerId;
            _officerName = !string.IsNullOrEmpty(record.Name) ? record.Name : OfficerSensor.NameOf(arresting);
            _cost = cost;
            // Example: opened at t=50, the normal deadline is 59 and the hard deadline 77.
            _deadline = Time.unscaledTime + OfferSeconds;
            _hardDeadline = _deadline + 18f;
            // Zero makes the first UpdateOffer reset the meter at once.
            _nextHold = 0f;
            _hint = _officerName.ToUpperInvariant() + " WANTS " + Text.Money(cost) + " TO LOOK AWAY";
            _keys = "[" + settings.AcceptKeyText() + "] PAY      [" + settings.DeclineKeyText() + "] TAKE THE ARREST";

            OppsMod.Log("[bribe] " + _officerName + " offered to look away for " + Text.Money(cost)
                        + " (" + Mathf.RoundToInt(chance * 100f) + "% chance, arrest at "
                        + Mathf.RoundToInt(_progress * 100f) + "%).");
            Say(arresting, "I can make this disappear. " + Text.Money(cost) + ".");
            if (settings.Notifications.Value)
            {
                GameBridge.Notify("A bribe", _officerName + " wants " + Text.Money(cost) + " to look away.");
            }
        }

        /// <summary>
        /// Runs every tick while an offer is open: it handles pause, timeout, holding the meter and
        /// the two keys, in that order.
        /// </summary>
        private static void UpdateOffer(OppsEngine engine, global::Il2CppScheduleOne.PlayerScripts.PlayerCrimeData crime, ModSettings settings)
        {
            // Paused game: shift the deadlines with the pause so the offer does
            // not run out while nothing can answer it.
            if (Time.timeScale <= 0.0001f)
            {
                _deadline += Time.unscaledDeltaTime;
                _hardDeadline += Time.unscaledDeltaTime;
                return;
            }

            var now = Time.unscaledTime;
            if (now >= _deadline)
            {
                // A timeout goes through Decline, so the engine records it as a refusal, the same
                // as pressing the refuse key.
                Decline(engine, "the offer timed out");
                return;
            }

            if (now >= _nextHold)
            {
                _nextHold = now + HoldInterval;
                // Every 0.1 s the meter goes back to 0. A failed call is ignored and retried on
                // the next interval.
                try { crime.SetArrestProgress(0f); }
                catch { }
            }

            // Accept is checked first, so if both keys go down in the same frame, the offer is
            // paid.
            if (Input.GetKeyDown(settings.AcceptKey()))
            {
                Accept(engine, settings);
                return;
            }
            if (Input.GetKeyDown(settings.DeclineKey()))
            {
                Decline(engine, "you refused");
            }
        }

        private static void Accept(OppsEngine engine, ModSettings settings)
        {
            var day = GameBridge.Day();
            // The engine settles the payment against the cash read right now, which may have
            // changed since the offer opened.
            var result = engine.PayBribe(_officerId, _cost, day, GameBridge.Cash());
            if (result == null || !result.Accepted)
            {
                // A failed payment closes the offer without recording a refusal with the engine.
                var reason = result != null ? result.Narrative : "unknown reason";
                OppsMod.Log("[bribe] the price could not be paid: " + reason + "; the arrest continues.");
                if (settings.Notifications.Value) GameBridge.Notify(result != null ? result.Title : "The price", reason);
                Clear();
                return;
            }

            // Name and price are copied before Clear wipes them, because the log and the notice
            // still need them.
            var name = _officerName;
            var cost = _cost;
            Clear();
            // The engine result is passed on before the pursuit is ended.
            if (OppsMod.Instance != null) OppsMod.Instance.HandleBribeResult(result);
            EndPursuit();
            OppsMod.Log("[bribe] paid " + name + " " + Text.Money(cost) + "; he looked the other way.");
            if (settings.Notifications.Value) GameBridge.Notify("Bribed", name + " took the money.");
        }

        private static void Decline(OppsEngine engine, string reason)
        {
            // A refusal is recorded only when an officer id is still held; the name is copied next
            // because Clear empties it.
            if (engine != null && !string.IsNullOrEmpty(_officerId)) engine.RefuseBribe(_officerId, GameBridge.Day());
            var name = _officerName;
            Clear();
            OppsMod.Log("[bribe] no deal: " + reason + "; " + name + " carries on with the arrest.");
        }

        // Drops the stars with the paid pursuit: clear the recorded crimes and
        // set the pursuit level back to None.
        private static void EndPursuit()
        {
            // Each step has its own try, so a failure in one does not skip the others. The server
            // setter is used only if the plain setter left the level at something other than None.
            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            var crime = player != null ? player.CrimeData : null;
            if (crime == null) return;
            try { crime.SetArrestProgress(0f); }
            catch { }
            try { crime.ClearCrimes(); }
            catch (Exception ex) { OppsMod.DebugLog("[bribe] clearing the crime failed: " + ex.Message); }
            try
            {
                crime.SetPursuitLevel(global::Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.None);
                if (crime.CurrentPursuitLevel != global::Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.None)
                    crime.SetPursuitLevel_Server(global::Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.None);
            }
            catch (Exception ex) { OppsMod.Log("[bribe] the pursuit could not be ended cleanly: " + ex.Message); }
        }

        /// <summary>
        /// Resets every field of the open offer and the contraband mark. It leaves
        /// _offeredThisPursuit and _progress alone, so closing an offer never allows a second one
        /// in the same pursuit.
        /// </summary>
        private static void Clear()
        {
            _offering = false;
            _playerPointer = IntPtr.Zero;
            _officerId = "";
            _officerName = "";
            _forcedOfficerId = "";
            _forcedAt = 0f;
            _cost = 0f;
            _deadline = 0f;
            _hardDeadline = 0f;
            _nextHold = 0f;
            _hint = "";
            _keys = "";
        }

        private static void Say(global::Il2CppScheduleOne.Police.PoliceOfficer officer, string text)
        {
            // The line is shown above the officer for 4 s; an officer without a dialogue handler
            // shows nothing.
            if (officer == null || string.IsNullOrEmpty(text)) return;
            try
            {
                if (officer.DialogueHandler != null) officer.DialogueHandler.ShowWorldspaceDialogue(text, 4.0f);
            }
            catch (Exception ex) { OppsMod.DebugLog("[bribe] dialogue failed: " + ex.Message); }
        }

        // --- HUD ------------------------------------------------------------

        internal static void DrawHint()
        {
            // Unity's GUI calls work only inside OnGUI, so this and EnsureStyles, which reads
            // GUI.skin, must be called from there.
            if (!_offering || string.IsNullOrEmpty(_hint)) return;
            if (!GameBridge.InGame()) return;
            // The scale follows screen height relative to 1080 and is clamped: 720 px gives 0.667,
            // clamped to 0.8, and 2160 px gives 2.0, clamped to 1.4.
            var scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.4f);
            if (_hintStyle == null || Math.Abs(_hintScale - scale) > 0.01f) EnsureStyles(scale);

            // The fraction of the window left: with 3 s of 9 s remaining, it is 0.333. Past the
            // deadline it clamps to 0.
            var remaining = Mathf.Clamp01((_deadline - Time.unscaledTime) / OfferSeconds);
            var rect = new Rect(Screen.width * 0.5f - 320f * scale, Screen.height * 0.56f, 640f * scale, 28f * scale);
            // The shadow copy is drawn one pixel down and right first, and the text goes on top.
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), _hint, _hintShadow);
            GUI.Label(rect, _hint, _hintStyle);

            var keyRect = new Rect(Screen.width * 0.5f - 320f * scale, rect.y + 30f * scale, 640f * scale, 26f * scale);
            GUI.Label(new Rect(keyRect.x + 1f, keyRect.y + 1f, keyRect.width, keyRect.height), _keys, _hintShadow);
            GUI.Label(keyRect, _keys, _keyStyle);

            // A shrinking bar under the text, so the window is something you see
            // rather than something you are expected to remember.
            var barWidth = 280f * scale;
            var barHeight = 5f * scale;
            var back = new Rect(Screen.width * 0.5f - barWidth * 0.5f, keyRect.y + 30f * scale, barWidth, barHeight);
            OppsDraw.Fill(back, new Color(0f, 0f, 0f, 0.65f));
            // The fill turns red once 30% or less remains, which is the last 2.7 s of a 9 s
            // window.
            OppsDraw.Fill(new Rect(back.x, back.y, back.width * remaining, back.height),
                          remaining > 0.30f ? new Color(0.84f, 0.66f, 0.29f, 0.95f) : new Color(0.72f, 0.16f, 0.13f, 0.95f));
        }

        private static void EnsureStyles(float scale)
        {
            // The key and shadow styles are cloned from the hint style, so the hint style has to
            // be built first.
            _hintScale = scale;
            _hintStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.RoundToInt(17f * scale),
                fontStyle = FontStyle.Bold
            };
            _hintStyle.normal.textColor = new Color(0.94f, 0.90f, 0.82f, 0.99f);
            _keyStyle = new GUIStyle(_hintStyle)
            {
                fontSize = Mathf.RoundToInt(14f * scale)
            };
            _keyStyle.normal.textColor = new Color(0.84f, 0.66f, 0.29f, 0.99f);
            _hintShadow = new GUIStyle(_hintStyle);
            _hintShadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        }
    }

    // The visit. An officer walks to the player, stops a pace away and speaks,
    // then BodySearchBehaviour searches the player, which is the thing that
    // reveals contraband and so decides a bribe.
    //
    // The approach is an ordinary NavMesh walk through NPCMovement, and the
    // arrival gate is the distance itself. An officer who is too far off or has
    // no complete NavMesh path to the player is first moved to a reachable spot
    // near the player; if no such spot is found the visit is rescheduled and he
    // is never walked at all.
    internal static class PoliceVisit
    {
        /// <summary>
        /// How often, in scaled seconds, the engine is asked for a new visit while none is active.
        /// </summary>
        private const float CheckIntervalSeconds = 3.0f;
        /// <summary>
        /// The arrival gate in metres. Within this distance the walk ends and the speech and search
        /// timers start.
        /// </summary>
        private const float StopDistance = 3.2f;
        private const float MaxApproachSeconds = 55.0f;
        private const float RepathSeconds = 1.0f;
        /// <summary>
        /// The search starts 2.2 s after arrival, after the 0.9 s speech delay in Update.
        /// </summary>
        private const float SearchDelaySeconds = 2.2f;
        /// <summary>
        /// When no movement has been checked for this long, the stuck test in Update runs.
        /// </summary>
        private const float StuckSeconds = 8.0f;

        /// <summary>
        /// A non-empty record id is the only thing that marks a visit as active.
        /// </summary>
        private static string _recordId = "";
        private static global::Il2CppScheduleOne.Police.PoliceOfficer _officer;
        private static int _day;
        private static float _startedAt;
        private static float _nextCheck;
        private static float _nextRepath;
        private static float _arrivedAt;
        /// <summary>
        /// The position and time of the last movement check. The officer must move at least 0.6 m
        /// between checks or he counts as stuck.
        /// </summary>
        private static float _lastProgressAt;
        private static Vector3 _lastPosition;
        private static bool _arrived;
        private static bool _spoke;
        private static bool _searched;
        /// <summary>
        /// Allows only one re-home warp per visit.
        /// </summary>
        private static bool _retriedWarp;

        internal static bool IsActive => !string.IsNullOrEmpty(_recordId);

        /// <summary>
        /// Also used to end every visit, whether it finished, failed or was cancelled.
        /// </summary>
        internal static void ResetForLoad()
        {
            _recordId = "";
            _officer = null;
            _day = 0;
            _startedAt = 0f;
            _nextCheck = 0f;
            _nextRepath = 0f;
            _arrivedAt = 0f;
            _lastProgressAt = 0f;
            _lastPosition = Vector3.zero;
            _arrived = false;
            _spoke = false;
            _searched = false;
            _retriedWarp = false;
        }

        internal static void Tick(OppsEngine engine, OfficerSensor officers, ModSettings settings,
                                  int day, bool ledgerOpen)
        {
            // Failing any of these gates cancels an active visit outright, without postponing it
            // with the engine.
            if (engine == null || officers == null || settings == null
                || !settings.Enabled.Value || !settings.PoliceSearches.Value
                || !GameBridge.IsHost() || !GameBridge.InGame())
            {
                if (IsActive) ResetForLoad();
                return;
            }
            if (day <= 0) return;
            if (Time.timeScale <= 0.0001f) return;
            var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
            // PlayerBusy counts any pursuit level other than None, so visits never overlap a
            // chase.
            if (player == null || PlayerBusy(player))
            {
                if (IsActive) ResetForLoad();
                return;
            }

            // Scaled time, unlike the bribe offer; ticks with a near-zero time scale have already
            // returned above.
            var now = Time.time;
            if (IsActive)
            {
                Update(engine, day, now, player);
                return;
            }

            // An open ledger or a pending encounter blocks only new visits; an active visit was
            // handled before these checks.
            if (ledgerOpen) return;
            // An encounter is on the screen already; an officer does not pick that
            // moment of all others to walk into the scene.
            if (engine.PendingEncounter != null) return;
            if (now < _nextCheck) return;
            _nextCheck = now + CheckIntervalSeconds;

            // The engine picks which record is due, and the sensor maps it to a live officer.
            var record = engine.NextPoliceVisit(day);
            if (record == null) return;
            var officer = officers.Find(record.Id);
            if (!Ready(officer))
            {
                // An officer who is not ready is postponed with 1; Abandon uses 2 and a finished
                // visit uses 3.
                engine.PostponeVisit(record.Id, day, 1);
                return;
            }

            var playerPos = player.transform.position;
            var officerPos = officer.transform.position;
            var distance = Vector3.Distance(officerPos, playerPos);
            // Too far off or not reachable: move him to a reachable spot near
            // the player first, or try again later.
            if (distance > 45f || !HasCompletePath(officerPos, playerPos))
            {
                if (!TryPointNear(playerPos, 9f, 16f, out var spot) || !HasCompletePath(spot, playerPos))
                {
                    engine.PostponeVisit(record.Id, day, 1);
                    return;
                }
                try
                {
                    ((NPC)officer).Movement.Warp(spot);
                    // The distance is taken again from the warp spot so the log shows the walk
                    // that remains.
                    distance = Vector3.Distance(spot, playerPos);
                }
                catch (Exception ex)
                {
                    OppsMod.DebugLog("[police] approach warp failed: " + ex.Message);
                    engine.PostponeVisit(record.Id, day, 1);
                    return;
                }
            }

            // The state is filled in before the walk starts, so the failure path's ResetForLoad
            // has everything to clear.
            _recordId = record.Id;
            _officer = officer;
            _day = day;
            _startedAt = now;
            _nextRepath = 0f;
            _arrived = false;
            _spoke = false;
            _searched = false;
            _arrivedAt = 0f;
            _lastPosition = officer.transform.position;
            _lastProgressAt = now;
            _retriedWarp = false;

            // Walk to where the player is standing. If the walk is refused the
            // visit is postponed.
            try { ((NPC)officer).Movement.SetDestination(playerPos); }
            catch (Exception ex)
            {
                OppsMod.DebugLog("[police] approach start failed: " + ex.Message);
                ResetForLoad();
                engine.PostponeVisit(record.Id, day, 1);
                return;
            }
            OppsMod.Log("[police] " + record.Name + " is walking over (" + Mathf.RoundToInt(distance) + "m).");
        }

        /// <summary>
        /// Runs every tick while a visit is active: the first branch walks the officer in, and
        /// after arrival the speech and search follow on timers.
        /// </summary>
        private static void Update(OppsEngine engine, int day, float now, Il2CppScheduleOne.PlayerScripts.Player player)
        {
            var record = engine.State.Find(_recordId);
            // The visit is abandoned if the record is gone, its Rank is 0, its status is no longer
            // Active, or the officer stops being ready.
            if (record == null || record.Rank == 0 || record.Status != OppStatus.Active || !Ready(_officer))
            {
                Abandon(engine, day, "the officer is no longer available");
                return;
            }

            var playerPos = player.transform.position;
            var officerPos = _officer.transform.position;
            var distance = Vector3.Distance(officerPos, playerPos);

            if (!_arrived)
            {
                // Arrival stops him and turns him to face the player; the speech and search run on
                // later ticks.
                if (distance <= StopDistance)
                {
                    _arrived = true;
                    _arrivedAt = now;
                    try { ((NPC)_officer).Movement.Stop(); }
                    catch { }
                    try { ((NPC)_officer).Movement.FacePoint(playerPos, 0.3f); }
                    catch { }
                    return;
                }
                // Counted from when the visit started; after 55 s the visit is abandoned and
                // postponed.
                if (now - _startedAt > MaxApproachSeconds)
                {
                    Abandon(engine, day, "the officer could not reach the player in time");
                    return;
                }
                // A NavMesh walk into a wall or a gap makes no progress; a few
                // seconds with nothing moving means it is never going to arrive.
                if (now - _lastProgressAt > StuckSeconds)
                {
                    // Re-home once before giving up.
                    if (!_retriedWarp && Vector3.Distance(officerPos, _lastPosition) < 0.6f)
                    {
                        _retriedWarp = true;
                        if (TryPointNear(playerPos, 6f, 11f, out var closer)
                            && HasCompletePath(closer, playerPos))
                        {
                            var moved = false;
                            try
                            {
                                ((NPC)_officer).Movement.Warp(closer);
                                ((NPC)_officer).Movement.SetDestination(playerPos);
                                _lastPosition = _officer.transform.position;
                                _lastProgressAt = now;
                                OppsMod.Log("[police] " + record.Name + " was stuck; moved closer to the player.");
                                moved = true;
                            }
                            catch (Exception ex) { OppsMod.DebugLog("[police] close warp failed: " + ex.Message); }
                            // If there was no spot or the warp threw, control falls through to the
                            // stand-still test, which then abandons, since the same under-0.6 m
                            // condition holds.
                            if (moved) return;
                        }
                    }
                    // Example: 0.4 m covered in 8.5 s after the retry is spent ends the visit,
                    // while 3 m moves the checkpoint forward and he keeps going.
                    if (Vector3.Distance(officerPos, _lastPosition) < 0.6f)
                    {
                        Abandon(engine, day, "the officer stood still on the way");
                        return;
                    }
                    _lastPosition = officerPos;
                    _lastProgressAt = now;
                }
                if (now >= _nextRepath)
                {
                    // Once per second his destination is reset to wherever the player stands now.
                    _nextRepath = now + RepathSeconds;
                    // Player-follow: re-aim at where the player is now.
                    try { ((NPC)_officer).Movement.SetDestination(playerPos); }
                    catch (Exception ex) { OppsMod.DebugLog("[police] repath failed: " + ex.Message); }
                }
                return;
            }

            // Stop is sent every tick after arrival so he stays put through the speech and search.
            try { ((NPC)_officer).Movement.Stop(); }
            catch { }
            if (!_spoke && now - _arrivedAt >= 0.9f)
            {
                _spoke = true;
                // Records marked as police ask to empty pockets; others only ask for a word.
                Say(record.IsPolice ? "I need a word. Empty your pockets." : "I need a word.");
            }
            if (!_searched && now - _arrivedAt >= SearchDelaySeconds)
            {
                // The flag is set before the attempt, so a failed search is never retried.
                _searched = true;
                try
                {
                    if (_officer.BodySearchBehaviour != null)
                    {
                        _officer.BodySearchLocalPlayer();
                        OppsMod.Log("[police] " + record.Name + " started a body search.");
                    }
                    else
                    {
                        OppsMod.Log("[police] " + record.Name + " has no body-search behaviour; only the warning was shown.");
                    }
                }
                catch (Exception ex) { OppsMod.Log("[police] body search failed: " + ex.Message); }
                // The visit ends here whether or not a search could start. If the search finds
                // something, its ConcludeSearch postfix marks this officer for a bribe.
                engine.PostponeVisit(_recordId, day, 3);
                ResetForLoad();
            }
        }

        private static void Abandon(OppsEngine engine, int day, string reason)
        {
            if (engine != null && !string.IsNullOrEmpty(_recordId))
            {
                // Abandoned visits are postponed with 2.
                engine.PostponeVisit(_recordId, day, 2);
                OppsMod.DebugLog("[police] " + _recordId + " postponed: " + reason);
            }
            if (_officer != null)
            {
                try { _officer.Movement.Stop(); }
                catch { }
            }
            ResetForLoad();
        }

        // An officer in a pursuit, a cuff, or anywhere that is not a plain place
        // to stand waits until he is not one.
        private static bool Ready(global::Il2CppScheduleOne.Police.PoliceOfficer officer)
        {
            // He must have movement and health, be active, be alive and conscious, and be neither
            // inside a building nor in a vehicle.
            if (officer == null || officer.Movement == null || officer.Health == null) return false;
            if (!officer.IsActive || officer.Health.IsDead || officer.Health.IsKnockedOut) return false;
            if (officer.isInBuilding || officer.IsInVehicle) return false;
            return true;
        }

        private static bool PlayerBusy(Il2CppScheduleOne.PlayerScripts.Player player)
        {
            try
            {
                // If any read throws, the catch treats the player as busy, which cancels or blocks
                // a visit.
                if (player.IsArrested || player.IsUnconscious || player.IsSleeping) return true;
                var crime = player.CrimeData;
                return crime != null && crime.CurrentPursuitLevel != Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.None;
            }
            catch { return true; }
        }

        private static void Say(string text)
        {
            if (_officer == null || string.IsNullOrEmpty(text)) return;
            try
            {
                // The line is shown above the officer for 4 s, the same as the bribe dialogue.
                if (_officer.DialogueHandler != null) _officer.DialogueHandler.ShowWorldspaceDialogue(text, 4.0f);
            }
            catch (Exception ex) { OppsMod.DebugLog("[police] dialogue failed: " + ex.Message); }
        }

        // A point that is both NavMesh-legal and has a complete path back to
        // the player.
        private static bool TryPointNear(Vector3 playerPos, float minRadius, float maxRadius, out Vector3 point)
        {
            // Makes up to 16 random tries in a ring around the player. Example with the range 9 to
            // 16: a radius of 12 at some angle gives a point 12 m away on the flat, which
            // SamplePosition then snaps to the NavMesh within 5 m, so the result can fall slightly
            // outside the ring.
            for (var attempt = 0; attempt < 16; attempt++)
            {
                var angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                var radius = UnityEngine.Random.Range(minRadius, maxRadius);
                var candidate = playerPos + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                if (!UnityEngine.AI.NavMesh.SamplePosition(candidate, out var sample, 5f, UnityEngine.AI.NavMesh.AllAreas))
                    continue;
                if (!HasCompletePath(sample.position, playerPos))
                    continue;
                point = sample.position;
                return true;
            }
            // On failure the out value is the player's own position, and callers must check the
            // return value.
            point = playerPos;
            return false;
        }

        private static bool HasCompletePath(Vector3 from, Vector3 to)
        {
            var path = new UnityEngine.AI.NavMeshPath();
            // CalculatePath can return true for a partial path, so the status must also be
            // PathComplete.
            return UnityEngine.AI.NavMesh.CalculatePath(from, to, UnityEngine.AI.NavMesh.AllAreas, path)
                   && path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete;
        }
    }
}
