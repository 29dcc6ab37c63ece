/*
 * Runs one customer's in-person visit at a time, on the host only. Each Tick either advances the
 * active visit or, at most every two seconds, asks the engine for the next due record and tries to
 * start it. Starting picks a target player, warps the NPC near them when they are far away or
 * unreachable, and then walks it over. The approach repaths, nudges the NPC once if it stalls,
 * greets, stops close by, and after a short beat asks the engine to open the encounter. All
 * progress lives in static fields that ResetForLoad clears whenever a visit ends, whether by
 * release, resolution, cancel or abandonment.
 */
using System;
using System.Collections.Generic;
using Schedule1Opps.Core;
using UnityEngine;
using UnityEngine.AI;
using NPC = Il2CppScheduleOne.NPCs.NPC;

namespace Schedule1Opps
{
    // Owns one opp's personal visit: walking from where the customer is standing to where the player
    // is, delivering the line in person, and presenting the demand.
    internal static class EncounterDirector
    {
        /// <summary>
        /// Seconds between attempts to start a visit while idle; Tick pushes _nextCheck forward by
        /// this much after each attempt.
        /// </summary>
        private const float CheckIntervalSeconds = 2f;
        /// <summary>
        /// Seconds between destination refreshes, so the walk keeps following a player who moves.
        /// </summary>
        private const float RepathSeconds = 0.9f;
        /// <summary>
        /// Metres from the player at which the approach counts as arrived: the NPC stops and speaks
        /// the demand.
        /// </summary>
        private const float StopDistance = 2.8f;
        // Beyond this the customer teleports rather than crossing the map on foot.
        private const float WarpBeyondDistance = 55f;
        /// <summary>
        /// Longest walk, counted from _startedAt, before the visit is abandoned; a warp during the
        /// walk does not restart this clock.
        /// </summary>
        private const float MaxApproachSeconds = 60f;
        /// <summary>
        /// Seconds the NPC holds after arriving before the engine is asked to begin the encounter.
        /// </summary>
        private const float ArrivalBeatSeconds = 1.4f;
        /// <summary>
        /// Metres within which the one-time opening line is spoken.
        /// </summary>
        private const float GreetingDistance = 14f;

        /// <summary>
        /// Non-empty exactly while a visit is active; IsActive reads it, and every path that ends a
        /// visit empties it.
        /// </summary>
        private static string _recordId = "";
        private static NPC _npc;
        private static Il2CppScheduleOne.PlayerScripts.Player _player;
        private static int _day;
        private static float _startedAt;
        private static float _nextRepath;
        /// <summary>
        /// Next time the arrived NPC is stopped and turned toward the player again.
        /// </summary>
        private static float _nextFace;
        private static bool _arrived;
        private static bool _greeted;
        private static float _arrivedAt;
        /// <summary>
        /// Set once BeginEncounter succeeds; the open happens only once per visit, and _openedAt
        /// starts the release timer.
        /// </summary>
        private static bool _opened;
        private static float _openedAt;

        /// <summary>
        /// Throttles idle start attempts. Because it is reset to zero, the first idle Tick after a
        /// visit ends checks at once.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Baseline for stall detection: where the NPC stood at _lastProgressAt. The approach
        /// compares against it after eight seconds.
        /// </summary>
        private static Vector3 _lastPosition;
        private static float _lastProgressAt;
        /// <summary>
        /// Limits each visit to a single stuck-warp; a second stall abandons the visit.
        /// </summary>
        private static bool _retriedWarp;
        /// <summary>
        /// On-screen approach text drawn by DrawHint; it is emptied whenever there is nothing to
        /// show.
        /// </summary>
        private static string _hint = "";
        private static GUIStyle _hintStyle;
        private static GUIStyle _hintShadow;
        /// <summary>
        /// Scale the cached styles were built for; DrawHint rebuilds them when the screen scale
        /// drifts.
        /// </summary>
        private static float _hintScale;
        /// <summary>
        /// Records skipped while trying to start; they are not retried until the day changes.
        /// ResetForLoad also empties this set.
        /// </summary>
        private static readonly HashSet<string> SkippedToday = new HashSet<string>();
        /// <summary>
        /// Starts at -1 so the first valid day always clears the skip set.
        /// </summary>
        private static int _skippedDay = -1;

        internal static bool IsActive
        {
            get { return !string.IsNullOrEmpty(_recordId); }
        }

        // True when the visit is walking toward the local player.
        internal static bool TargetIsLocal
        {
            get
            {
                if (_player == null) return false;
                Il2CppScheduleOne.PlayerScripts.Player local = Il2CppScheduleOne.PlayerScripts.Player.Local;
                // Compares the underlying native object pointers, so two different wrapper
                // instances of the same player still match.
                return local != null && local.Pointer == _player.Pointer;
            }
        }

        internal static void Cancel()
        {
            if (_npc != null)
            {
                // Errors are swallowed so that the reset below always runs.
                try { _npc.Movement.Stop(); }
                catch (Exception) { }
            }
            ResetForLoad();
        }

        /// <summary>
        /// Returns every visit field to idle and clears the skip set. The cached GUI styles
        /// survive.
        /// </summary>
        internal static void ResetForLoad()
        {
            _recordId = "";
            _npc = null;
            _player = null;
            _day = 0;
            _startedAt = 0f;
            _nextRepath = 0f;
            _nextFace = 0f;
            _arrived = false;
            _greeted = false;
            _arrivedAt = 0f;
            _opened = false;
            _openedAt = 0f;
            _nextCheck = 0f;
            _lastPosition = Vector3.zero;
            _lastProgressAt = 0f;
            _retriedWarp = false;
            _hint = "";
            SkippedToday.Clear();
            _skippedDay = -1;
        }

        /// <summary>
        /// Called repeatedly with the current game day and whether the ledger is open. An active
        /// visit is advanced every call; otherwise a new visit is considered at most every
        /// CheckIntervalSeconds.
        /// </summary>
        internal static void Tick(OppsEngine engine, PlayerSensor sensor, ModSettings settings, int day, bool ledgerOpen)
        {
            // If the mod or personal demands are off, or this instance is not the host, or no game
            // is loaded, a running visit is abandoned, which postpones its record.
            if (engine == null || sensor == null || settings == null
                || !settings.Enabled.Value || !settings.PersonalDemands.Value || !GameBridge.IsHost() || !GameBridge.InGame())
            {
                if (IsActive) Abandon(engine, day, "personal visits are disabled");
                _hint = "";
                return;
            }

            // Day zero or below is treated as no game day: nothing runs.
            if (day <= 0) { _hint = ""; return; }

            // A new day clears yesterday's skips.
            if (day != _skippedDay)
            {
                _skippedDay = day;
                SkippedToday.Clear();
            }

            // While the game is paused, nothing advances and the hint is hidden.
            if (Time.timeScale <= 0.0001f) { _hint = ""; return; }

            float now = Time.time;

            // An active visit bypasses the check throttle and the ledger and pending-encounter
            // guards below.
            if (IsActive)
            {
                UpdateApproach(engine, sensor, settings, day, now, ledgerOpen);
                return;
            }

            // No new visit starts while the ledger is open or the engine already holds a pending
            // encounter.
            if (ledgerOpen || engine.PendingEncounter != null) { _hint = ""; return; }
            if (now < _nextCheck) return;
            _nextCheck = now + CheckIntervalSeconds;

            CustomerRecord record = engine.NextVisit(day);
            if (record == null) { _hint = ""; return; }
            // A record the engine offers again after its one-unit postponement is still ignored
            // here until tomorrow.
            if (SkippedToday.Contains(record.Id)) { _hint = ""; return; }

            TryStart(engine, sensor, settings, record, day, now);
        }

        // --- starting ------------------------------------------------------------------------------------

        private static void TryStart(OppsEngine engine, PlayerSensor sensor, ModSettings settings, CustomerRecord record, int day, float now)
        {
            if (record == null) return;

            // They still like you, so they solve it themselves.
            if (record.Profile.Relationship > engine.Balance.DemandRelationshipCeiling)
            {
                Skip(engine, record.Id, day, "they still like you");
                return;
            }

            // The customer must resolve to an NPC that is active, alive, conscious, and outside
            // any building or vehicle.
            Il2CppScheduleOne.Economy.Customer customer = sensor.Find(record.Id);
            NPC npc = customer != null ? customer.NPC : null;

            if (npc == null || npc.Movement == null || npc.Health == null || !npc.IsActive
                || npc.Health.IsDead || npc.Health.IsKnockedOut || npc.isInBuilding || npc.IsInVehicle)
            {
                Skip(engine, record.Id, day, "not on the street");
                return;
            }

            Vector3 npcPos = npc.transform.position;

            float distance;
            // Returns the chosen player and its distance. A null return skips nothing and changes
            // no state, so the next check retries the same record.
            Il2CppScheduleOne.PlayerScripts.Player target = PickTarget(npcPos, out distance);
            if (target == null) return; // nobody fit to receive it; try again shortly

            Vector3 playerPos = target.transform.position;

            // A walk of more than 55 m, or one with no complete navmesh path, is replaced by a
            // warp. The warp goes first to a point 18–28 m behind the player, then to one on an
            // 18–30 m ring around them. For example, an NPC 120 m away reappears about 20 m behind
            // the player and walks the rest.
            bool pathComplete = HasCompletePath(npcPos, playerPos);
            if (distance > WarpBeyondDistance || !pathComplete)
            {
                Vector3 warpPoint;
                if (!TryPointBehindPlayer(playerPos, target.transform.forward, out warpPoint)
                    && !TryPointNearPlayer(playerPos, 18f, 30f, out warpPoint))
                {
                    Skip(engine, record.Id, day, "no walkable approach");
                    return;
                }
                if (!HasCompletePath(warpPoint, playerPos))
                {
                    Skip(engine, record.Id, day, "no complete path to the player");
                    return;
                }
                try
                {
                    npc.Movement.Warp(warpPoint);
                    // Distance is recomputed from the warp point so the log reports the walk that
                    // actually remains.
                    distance = Vector3.Distance(warpPoint, playerPos);
                }
                catch (Exception ex)
                {
                    Skip(engine, record.Id, day, "could not reach the street: " + ex.Message);
                    return;
                }
            }

            // State is committed only once any warp has succeeded; from here IsActive is true.
            // _lastPosition is read after the warp so stall detection measures from the new spot.
            _recordId = record.Id;
            _npc = npc;
            _player = target;
            _day = day;
            _startedAt = now;
            _nextRepath = 0f;
            _nextFace = 0f;
            _arrived = false;
            _greeted = false;
            _arrivedAt = 0f;
            _opened = false;
            _openedAt = 0f;
            _lastPosition = npc.transform.position;
            _lastProgressAt = now;
            _retriedWarp = false;
            _hint = "";

            // The first destination is where the player stood at the start; repathing in
            // UpdateApproach follows them afterwards.
            try { npc.Movement.SetDestination(playerPos); }
            catch (Exception ex)
            {
                Abandon(engine, day, "could not start walking: " + ex.Message);
                return;
            }

            // The notification respects the Notifications setting through Notify.
            Notify(settings, "Someone is coming", record.Name + " is on their way to see you.");
            OppsMod.Log("[visit] " + record.Name + " is walking up to collect (" + Mathf.RoundToInt(distance).ToString() + "m).");
        }

        // --- approaching ---------------------------------------------------------------------------------

        private static void UpdateApproach(OppsEngine engine, PlayerSensor sensor, ModSettings settings, int day, float now, bool ledgerOpen)
        {
            // The record is re-read every call. The visit ends if the record is gone, ranked zero,
            // no longer Active, or if the NPC is dead or knocked out.
            CustomerRecord record = engine.State.Find(_recordId);
            if (record == null || record.Rank == 0 || record.Status != OppStatus.Active
                || _npc == null || _npc.Health == null || _npc.Health.IsDead || _npc.Health.IsKnockedOut)
            {
                Abandon(engine, day, "the opp is no longer available");
                return;
            }

            Il2CppScheduleOne.PlayerScripts.Player player = _player;
            if (player == null)
            {
                Abandon(engine, day, "the player is gone");
                return;
            }

            Vector3 playerPos = player.transform.position;
            Vector3 npcPos = _npc.transform.position;
            float distance = Vector3.Distance(npcPos, playerPos);

            // Before arrival the NPC walks; after it, the code below holds position and opens the
            // ledger.
            if (!_arrived)
            {
                // Stuck on the approach: one move closer, then give up.
                if (now - _lastProgressAt > 8f)
                {
                    if (Vector3.Distance(npcPos, _lastPosition) < 0.6f && !_retriedWarp)
                    {
                        _retriedWarp = true;
                        Vector3 closer;
                        if (TryPointClose(playerPos, out closer))
                        {
                            try
                            {
                                _npc.Movement.Warp(closer);
                                _npc.Movement.SetDestination(playerPos);
                                _lastPosition = _npc.transform.position;
                                _lastProgressAt = now;
                                OppsMod.Log("[visit] " + record.Name + " was stuck; moved closer to the player.");
                            }
                            catch (Exception ex) { OppsMod.DebugLog("visit close warp failed: " + ex.Message); }
                        }
                    }
                    else if (Vector3.Distance(npcPos, _lastPosition) < 0.6f)
                    {
                        Abandon(engine, day, "stood still on the way");
                        return;
                    }
                    else
                    {
                        _lastPosition = npcPos;
                        _lastProgressAt = now;
                    }
                }

                // Distance is rounded for display: 23.6 m shows as "24m".
                _hint = record.Name.ToUpperInvariant() + " IS COMING TO SEE YOU  |  " + Mathf.RoundToInt(distance).ToString() + "m";

                // The greeting comes before the arrival test, so a visit that starts within 2.8 m
                // greets and demands on the same call.
                if (!_greeted && distance <= GreetingDistance)
                {
                    _greeted = true;
                    Say(_npc, Text.VisitOpening(record, engine.Rng));
                }

                if (distance <= StopDistance)
                {
                    _arrived = true;
                    _arrivedAt = now;
                    _hint = "";
                    try { _npc.Movement.Stop(); } catch (Exception) { }
                    // The spoken demand includes the tribute the engine computes for this record.
                    Say(_npc, Text.VisitDemand(record, engine.TributeFor(record), engine.Rng));
                    return;
                }

                // The time limit is checked after the arrival test, so reaching the player on the
                // last frame still counts.
                if (now - _startedAt > MaxApproachSeconds)
                {
                    Abandon(engine, day, "could not reach the player in time");
                    return;
                }

                // Every 0.9 s the destination is reset to the player's current position.
                if (now >= _nextRepath)
                {
                    _nextRepath = now + RepathSeconds;
                    try { _npc.Movement.SetDestination(playerPos); }
                    catch (Exception ex) { OppsMod.DebugLog("visit repath failed: " + ex.Message); }
                }

                return;
            }

            // Arrived: hold, keep facing the player, then open the ledger.
            _hint = "";

            // Every 0.35 s the NPC is stopped again and turned toward the player, keeping it in
            // place while the player moves around it.
            if (now >= _nextFace)
            {
                _nextFace = now + 0.35f;
                try
                {
                    _npc.Movement.Stop();
                    _npc.Movement.FacePoint(playerPos, 0.3f);
                }
                catch (Exception ex) { OppsMod.DebugLog("visit hold failed: " + ex.Message); }
            }

            // After the 1.4 s beat, the engine opens the encounter with the player's current cash.
            // On success the mod is told which record visited which player; if the engine returns
            // null, the visit is abandoned.
            if (!_opened && now - _arrivedAt >= ArrivalBeatSeconds)
            {
                Encounter encounter = engine.BeginEncounter(record.Id, day, GameBridge.Cash());
                if (encounter != null)
                {
                    _opened = true;
                    _openedAt = now;
                    OppsMod.Log("[visit] " + record.Name + " presented a demand in person.");

                    OppsMod mod = OppsMod.Instance;
                    if (mod != null) mod.NotifyVisit(record.Id, GameBridge.KeyOf(_player));
                }
                else Abandon(engine, day, "the demand could not be opened");
            }

            if (ledgerOpen && _opened) _hint = "";

            // Twelve seconds after opening, if the ledger is not open, the NPC is released. While
            // the ledger stays open it keeps holding until OnResolved or the ledger closes.
            if (_opened && !ledgerOpen && now - _openedAt > 12f) Release();
        }

        // --- finishing -----------------------------------------------------------------------------------

        private static void Release()
        {
            if (_npc != null)
            {
                try
                {
                    _npc.Movement.Stop();
                    Vector3 away;
                    if (_player != null && TryPointAway(_npc.transform.position, _player.transform.position, out away))
                        _npc.Movement.SetDestination(away);
                }
                catch (Exception ex) { OppsMod.DebugLog("visit release failed: " + ex.Message); }
            }
            ResetForLoad();
        }

        /// <summary>
        /// Copies the id and NPC before ResetForLoad clears them. A conscious NPC speaks a farewell
        /// chosen by the resolution kind and walks away. A missing record drops only the farewell.
        /// </summary>
        internal static void OnResolved(OppsEngine engine, PlayerSensor sensor, ResolutionKind kind)
        {
            if (!IsActive) return;

            string recordId = _recordId;
            NPC npc = _npc;
            CustomerRecord record = engine != null ? engine.State.Find(recordId) : null;

            if (npc != null && npc.Health != null && !npc.Health.IsDead && !npc.Health.IsKnockedOut)
            {
                if (record != null) Say(npc, Text.VisitFarewell(record, kind, engine.Rng));
                try
                {
                    npc.Movement.Stop();
                    Vector3 away;
                    if (_player != null && TryPointAway(npc.transform.position, _player.transform.position, out away))
                        npc.Movement.SetDestination(away);
                }
                catch (Exception ex) { OppsMod.DebugLog("visit release failed: " + ex.Message); }
            }

            ResetForLoad();
        }

        /// <summary>
        /// Shown only during the walk and only to the targeted local player. Scale is screen height
        /// over 1080, clamped to 0.8–1.4: 1440 px gives 1.33, and 720 px gives 0.8. The panel is
        /// 600×24 scaled, centred at 68% of screen height, with a shadow offset by one pixel and
        /// drawn first.
        /// </summary>
        internal static void DrawHint(ModSettings settings, bool ledgerOpen)
        {
            if (ledgerOpen || !IsActive || _arrived || string.IsNullOrEmpty(_hint)) return;
            if (!TargetIsLocal) return; // only the target sees it
            if (settings == null || !settings.PersonalDemands.Value || !GameBridge.InGame()) return;

            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.4f);
            if (_hintStyle == null || Math.Abs(_hintScale - scale) > 0.01f) EnsureStyles(scale);

            float w = 600f * scale;
            float h = 24f * scale;
            Rect panel = new Rect(Screen.width * 0.5f - w * 0.5f, Screen.height * 0.68f, w, h);

            GUI.Label(new Rect(panel.x + 1f, panel.y + 1f, panel.width, panel.height), _hint, _hintShadow);
            GUI.Label(panel, _hint, _hintStyle);
        }

        // --- helpers ------------------------------------------------------------------------------------

        private static void Skip(OppsEngine engine, string id, int day, string reason)
        {
            // HashSet.Add returns false for a repeat, so each id is logged once per day but
            // postponed on every skip.
            if (SkippedToday.Add(id)) OppsMod.DebugLog("[visit] " + id + " skipped: " + reason);
            // A short pause, not a full day.
            engine.PostponeVisit(id, day, 1);
        }

        /// <summary>
        /// Postpones the active record by one, stops the NPC and resets. The record is not added to
        /// the skip set, and the reset empties that set.
        /// </summary>
        private static void Abandon(OppsEngine engine, int day, string reason)
        {
            if (engine != null && !string.IsNullOrEmpty(_recordId))
            {
                engine.PostponeVisit(_recordId, day, 1);
                OppsMod.DebugLog("[visit] " + _recordId + " postponed: " + reason);
            }

            if (_npc != null)
            {
                try { _npc.Movement.Stop(); }
                catch (Exception) { }
            }

            ResetForLoad();
        }

        /// <summary>
        /// Shows a world-space speech bubble for 4.5 s; empty text and an NPC with no dialogue
        /// handler show nothing.
        /// </summary>
        private static void Say(NPC npc, string text)
        {
            if (npc == null || string.IsNullOrEmpty(text)) return;
            try
            {
                if (npc.DialogueHandler != null)
                    npc.DialogueHandler.ShowWorldspaceDialogue(text, 4.5f);
            }
            catch (Exception ex) { OppsMod.DebugLog("visit dialogue failed: " + ex.Message); }
        }

        private static void Notify(ModSettings settings, string title, string body)
        {
            // Notifications are suppressed only when the setting exists and is off; missing
            // settings still notify.
            if (settings != null && settings.Notifications != null && !settings.Notifications.Value)
                return;
            GameBridge.Notify(title, body);
        }

        // Chosen from everyone still in the game. A dead, arrested or asleep player can't take a visit;
        // among those about as close as the nearest one is picked at random; the local player is the fallback.
        private static Il2CppScheduleOne.PlayerScripts.Player PickTarget(Vector3 npcPos, out float distance)
        {
            // The first pass collects usable players and the nearest distance. The second keeps
            // those within 3 m of that nearest distance and picks one at random. With players at
            // 10, 12 and 20 m, either the 10 m or the 12 m player is chosen. With no usable
            // player, the local player is used without the Usable checks. The returned distance is
            // then recomputed for the chosen player.
            distance = float.MaxValue;
            Il2CppScheduleOne.PlayerScripts.Player chosen = null;
            List<Il2CppScheduleOne.PlayerScripts.Player> ready = new List<Il2CppScheduleOne.PlayerScripts.Player>();

            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.PlayerScripts.Player> players = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
            if (players != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    Il2CppScheduleOne.PlayerScripts.Player p = players[i];
                    if (!Usable(p)) continue;

                    float d;
                    try { d = Vector3.Distance(npcPos, p.transform.position); }
                    catch (Exception) { continue; }

                    ready.Add(p);
                    if (d < distance) distance = d;
                }
            }

            if (ready.Count == 0) chosen = Il2CppScheduleOne.PlayerScripts.Player.Local;
            else
            {
                // Whoever is within a few metres of the nearest player's distance.
                List<Il2CppScheduleOne.PlayerScripts.Player> near = new List<Il2CppScheduleOne.PlayerScripts.Player>();
                for (int i = 0; i < ready.Count; i++)
                {
                    float d;
                    try { d = Vector3.Distance(npcPos, ready[i].transform.position); }
                    catch (Exception) { continue; }
                    if (d <= distance + 3f) near.Add(ready[i]);
                }
                chosen = near.Count > 0 ? near[UnityEngine.Random.Range(0, near.Count)] : ready[0];
            }

            if (chosen == null) return null;
            try { distance = Vector3.Distance(npcPos, chosen.transform.position); }
            catch (Exception) { distance = 0f; }
            return chosen;
        }

        /// <summary>
        /// Sleeping, arrested or zero-health players are unusable; any exception while reading them
        /// also counts as unusable.
        /// </summary>
        private static bool Usable(Il2CppScheduleOne.PlayerScripts.Player player)
        {
            if (player == null) return false;
            try
            {
                if (player.IsSleeping || player.IsArrested) return false;
                if (player.Health != null && player.Health.CurrentHealth <= 0f) return false;
                return player.transform != null;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Up to 16 random tries in a ring between minRadius and maxRadius. Each is snapped to the
        /// navmesh within 5 m and must have a complete path to the player. Snapping can shift a
        /// point up to 5 m outside the ring. On failure, it returns the player's own position with
        /// false.
        /// </summary>
        private static bool TryPointNearPlayer(Vector3 playerPos, float minRadius, float maxRadius, out Vector3 point)
        {
            for (int i = 0; i < 16; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float radius = UnityEngine.Random.Range(minRadius, maxRadius);
                Vector3 candidate = playerPos + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                NavMeshHit hit;
                if (NavMesh.SamplePosition(candidate, out hit, 5f, NavMesh.AllAreas)
                    && HasCompletePath(hit.position, playerPos))
                {
                    point = hit.position;
                    return true;
                }
            }
            point = playerPos;
            return false;
        }

        /// <summary>
        /// The stuck nudge lands 6–12 m from the player, inside the 14 m greeting range.
        /// </summary>
        private static bool TryPointClose(Vector3 playerPos, out Vector3 point)
        {
            return TryPointNearPlayer(playerPos, 6f, 12f, out point);
        }

        /// <summary>
        /// Only PathComplete counts; a partial path is treated as unreachable.
        /// </summary>
        private static bool HasCompletePath(Vector3 from, Vector3 to)
        {
            NavMeshPath path = new NavMeshPath();
            return NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path)
                && path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// The forward vector is flattened onto the ground. A player looking straight up or down
        /// falls back to world forward. side is the horizontal perpendicular to it. Eight tries go
        /// 18–28 m back and up to 9 m sideways, each snapped within 6 m and requiring a complete
        /// path.
        /// </summary>
        private static bool TryPointBehindPlayer(Vector3 playerPos, Vector3 forward, out Vector3 point)
        {
            Vector3 flatForward = forward;
            flatForward.y = 0f;
            if (flatForward.sqrMagnitude < 0.01f) flatForward = Vector3.forward;
            flatForward.Normalize();

            Vector3 side = new Vector3(flatForward.z, 0f, -flatForward.x);
            for (int i = 0; i < 8; i++)
            {
                float distanceBack = UnityEngine.Random.Range(18f, 28f);
                float sideways = UnityEngine.Random.Range(-9f, 9f);
                Vector3 candidate = playerPos - flatForward * distanceBack + side * sideways;
                NavMeshHit hit;
                if (NavMesh.SamplePosition(candidate, out hit, 6f, NavMesh.AllAreas)
                    && HasCompletePath(hit.position, playerPos))
                {
                    point = hit.position;
                    return true;
                }
            }

            point = playerPos;
            return false;
        }

        /// <summary>
        /// Aims 9 m from the NPC along the line from the player through it, snapped to the navmesh
        /// within 6 m. No path check is made. If the two overlap, world forward is used.
        /// </summary>
        private static bool TryPointAway(Vector3 npcPos, Vector3 playerPos, out Vector3 point)
        {
            Vector3 away = npcPos - playerPos;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();

            NavMeshHit hit;
            if (NavMesh.SamplePosition(npcPos + away * 9f, out hit, 6f, NavMesh.AllAreas))
            {
                point = hit.position;
                return true;
            }
            point = npcPos;
            return false;
        }

        /// <summary>
        /// Font size is 12 × scale, rounded: 1.33 gives 16. The shadow copies the main style and
        /// only recolours it black.
        /// </summary>
        private static void EnsureStyles(float scale)
        {
            _hintScale = scale;
            _hintStyle = new GUIStyle(GUI.skin.label);
            _hintStyle.alignment = TextAnchor.MiddleCenter;
            _hintStyle.fontSize = Mathf.RoundToInt(12f * scale);
            _hintStyle.fontStyle = FontStyle.Bold;
            _hintStyle.normal.textColor = new Color(0.91f, 0.89f, 0.84f, 0.98f);

            _hintShadow = new GUIStyle(_hintStyle);
            _hintShadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        }
    }
}
