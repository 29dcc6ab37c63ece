/*
 * Drives the ledger add-on from the game's update loop. It builds or reloads an OppsEngine for
 * each save slot, feeds it sensor readings, day ticks and deal handovers caught by Harmony
 * patches, and applies the effects that come back. Engine output flows through ProcessEvents and
 * ApplyResult to the log, phone messages and toasts, while MarkDirty and SaveNow limit how often
 * the SaveStore is written. The host is authoritative: clients send deals and phone actions as
 * text through LobbyLedgerSync, the host replays them and broadcasts its ledger, and clients adopt
 * that snapshot. EnsureEngine must run before anything that reads _engine, and every engine swap
 * rebuilds the sensors and rebinds the phone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;
using Schedule1Opps.Core;
using UnityEngine;

[assembly: MelonInfo(typeof(Schedule1Opps.OppsMod), "Schedule 1 Opps", "1.3.0", "Schedule1Opps")]

namespace Schedule1Opps
{
    /// <summary>Entry point: scene tick, save flow, deal hook, and phone integration.</summary>
    public sealed class OppsMod : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon; Log and DebugLog do nothing while it is null.
        /// </summary>
        internal static OppsMod Instance { get; private set; }
        /// <summary>
        /// True only when PatchAll over the whole assembly succeeded; the startup log reports it.
        /// </summary>
        internal static bool DealHookReady { get; private set; }
        /// <summary>
        /// Result of PoliceAftermath.Install; when false the startup log shows the police aftermath
        /// as OFF whatever PolicePressure says.
        /// </summary>
        internal static bool PoliceHookReady { get; private set; }

        private ModSettings _settings;
        private SaveStore _store;
        private OppsEngine _engine;
        /// <summary>
        /// Wraps the current _engine, so it is rebuilt on every engine swap and scene load;
        /// OnUpdate skips all ledger work while it is null.
        /// </summary>
        private PlayerSensor _sensor;
        /// <summary>
        /// Rebuilt together with _sensor; it is null only before the first engine exists.
        /// </summary>
        private OfficerSensor _officers;
        /// <summary>
        /// Created once at startup and rebound to each new engine through Bind.
        /// </summary>
        private OppsPhoneApp _phone;
        /// <summary>
        /// Created once at startup and disposed on quit.
        /// </summary>
        private LobbyLedgerSync _sync;
        /// <summary>
        /// The default is replaced by the settings value during startup.
        /// </summary>
        private KeyCode _toggleKey = KeyCode.F7;
        /// <summary>
        /// Each of these three flags lets its OnGUI hint failure log a warning once per session
        /// instead of every frame.
        /// </summary>
        private bool _hintWarned;
        private bool _visitHintWarned;
        private bool _bribeHintWarned;
        // Dual-path deal capture can deliver one processing twice within a frame or two.
        // Identical handovers inside the guard window are one event. A genuine repeat deal for
        // the same customer has a different signature (day, quality, match) and is recorded normally.
        private string _lastDealKey = "";
        /// <summary>
        /// Frame and time of the last scored deal key; the same key counts as a duplicate on the
        /// same frame or within 2 seconds.
        /// </summary>
        private int _lastDealFrame = -1;
        /// <summary>
        /// Customer, contract pointer and time of the last submitted handover. A second submit or a
        /// cancel for the same pair within 5 seconds is dropped.
        /// </summary>
        private string _lastSubmittedCustomer = "";
        private float _lastDealAt;
        private IntPtr _lastSubmittedContract = IntPtr.Zero;
        private float _lastSubmittedAt;
        /// <summary>
        /// The same tracking for the last cancellation, so a repeated cancel within 5 seconds is
        /// dropped.
        /// </summary>
        private string _lastCancelledCustomer = "";
        private IntPtr _lastCancelledContract = IntPtr.Zero;
        private float _lastCancelledAt;
        /// <summary>
        /// Slot name the current engine belongs to. It is null after a replaced save is detected,
        /// which makes EnsureEngine load again.
        /// </summary>
        private string _slot;
        /// <summary>
        /// Set by MarkDirty and cleared by a successful save or an engine swap. OnUpdate saves when
        /// this or the engine's own flag is set and _nextSave has passed.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Unscaled time before which OnUpdate will not autosave.
        /// </summary>
        private float _nextSave;
        /// <summary>
        /// Keeps the HostOnly warning in ApplyResult to a single log line.
        /// </summary>
        private bool _warnedClient;
        /// <summary>
        /// Record id of a visit waiting to be shown on this phone, or empty when none. It is
        /// carried across snapshot adoption so the host's visit can still open.
        /// </summary>
        private string _pendingVisit = "";

        /// <summary>Core-owned assignments for player-carried opps.</summary>
        internal OppsEngine Engine { get { return _engine; } }

        /// <summary>Relationship slots the core wants armed; null when idle.</summary>
        internal OfficerSensor Officers { get { return _officers; } }

        /// <summary>Whether settings allow Opps to carry authored weapons.</summary>
        internal bool CarryWeaponsEnabled
        {
            // Missing settings or a missing entry count as enabled, so weapons default to on.
            get { return _settings == null || _settings.OppsCarryWeapons == null || _settings.OppsCarryWeapons.Value; }
        }

        /// <summary>Optional police-aftermath pressure multiplier; 0 keeps the stock case alone.</summary>
        internal float PolicePressure
        {
            get
            {
                // Missing settings, NaN and any value at or below zero all mean off. For example,
                // 7 yields 5, 2.5 yields 2.5 and -1 yields 0.
                if (_settings == null || _settings.PolicePressure == null) return 0f;
                float v = _settings.PolicePressure.Value;
                if (float.IsNaN(v) || v <= 0f) return 0f;
                // Cap the multiplier at 5x.
                return Math.Min(v, 5f);
            }
        }

        /// <summary>
        /// Settings, store, phone and sync are built first, because the phone receives Resolve,
        /// SendGift, CutLoose, RefreshLedger and ResetLedger as callbacks. The hooks are installed
        /// next. Only the deal patch is wrapped, so its failure only clears DealHookReady. The
        /// remaining lines only report state to the log.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Instance = this;
            _settings = ModSettings.Create();
            _store = new SaveStore();
            // Cash is passed as a delegate, so the phone reads the current amount when it asks
            // rather than a value captured at startup.
            _phone = new OppsPhoneApp(_settings, GameBridge.Cash,
                Resolve, SendGift, CutLoose, RefreshLedger, ResetLedger);
            _sync = new LobbyLedgerSync(this);

            bool phoneHookReady = PhoneHooks.Install();
            _toggleKey = _settings.ToggleKey();

            try
            {
                var harmony = new Harmony("schedule1opps.ledger");
                // Applies every Harmony patch class in this assembly under one id; any exception
                // here marks the deal hook as unavailable.
                harmony.PatchAll(typeof(OppsMod).Assembly);
                DealHookReady = true;
            }
            catch (Exception ex)
            {
                DealHookReady = false;
                LoggerInstance.Error("Deal hook could not be installed. Relationship grudges still work.");
                LoggerInstance.Error(ex.ToString());
            }

            // The police patches use their own Harmony id and are installed outside the try, each
            // reporting its own success flag.
            Harmony policeHarmony = new Harmony("schedule1opps.police");
            PoliceHookReady = PoliceAftermath.Install(policeHarmony);
            bool policeArrestHookReady = PoliceBribe.Install(policeHarmony);
            // Three-way status: OFF when the patch failed, off (0x) when it is installed but
            // PolicePressure is zero, otherwise the capped multiplier, such as on (2.5x).
            string policeState = !PoliceHookReady ? "OFF"
                : PolicePressure <= 0f ? "off (0x)"
                : "on (" + PolicePressure.ToString("0.##", CultureInfo.InvariantCulture) + "x)";

            LoggerInstance.Msg("Schedule 1 Opps v" + Info.Version + " loaded.");
            LoggerInstance.Msg("Deal hook: " + (DealHookReady ? "on" : "OFF"));
            LoggerInstance.Msg("Police aftermath: " + policeState);
            // Values are clamped here only for display: hold time to 0.25-5 s, range to 0.5-20 m,
            // bribe chance to 0-100 percent and the relationship ceiling to 0-1.
            LoggerInstance.Msg("Robbery: " + (_settings.RobberyEnabled.Value
                ? "on (hold aim " + Mathf.Clamp(_settings.RobberyHoldSeconds.Value, 0.25f, 5f).ToString("0.##", CultureInfo.InvariantCulture)
                  + "s, " + Mathf.Clamp(_settings.RobberyRange.Value, 0.5f, 20f).ToString("0.#", CultureInfo.InvariantCulture) + "m, host only)"
                : "off"));
            LoggerInstance.Msg("Opp weapons: " + (CarryWeaponsEnabled ? "on (registry driven)" : "off"));
            LoggerInstance.Msg("Cop bribes: " + (_settings.CopBribes.Value
                ? "on (" + Mathf.RoundToInt(Mathf.Clamp(_settings.BribeChance.Value, 0f, 100f)) + "% chance, "
                  + _settings.AcceptKeyText() + " pay / " + _settings.DeclineKeyText() + " refuse"
                  + (policeArrestHookReady ? "" : ", arrest hook OFF") + ")"
                : "off"));
            LoggerInstance.Msg("Personal visits: " + (_settings.PersonalDemands.Value
                ? "on (relationship <= " + Mathf.Clamp01(_settings.DemandRelationshipCeiling.Value)
                  .ToString("0.00", CultureInfo.InvariantCulture) + ")"
                : "off (ledger-only demands)"));
            LoggerInstance.Msg("Phone app: enabled (OPPS icon, " +
                (phoneHookReady ? "start hook" : "native-state fallback") + ")");
            LoggerInstance.Msg("Ledger hotkey: " + _toggleKey);
            LoggerInstance.Msg("Saves: " + _store.RootPath);
        }

        /// <summary>
        /// Runs every frame in a fixed order: phone, engine binding, lobby sync, sensors, weapon
        /// loadouts, day ticks and expired cases, then bribes, visits and robbery, and finally
        /// event processing and a timed save. Most subsystems have their own try, so one failure is
        /// logged at debug level and the rest of the frame still runs. The outer handler catches
        /// everything else.
        /// </summary>
        public override void OnUpdate()
        {
            if (_settings == null) return;

            bool inGame = GameBridge.InGame();
            // When the add-on is disabled, the phone is shut down and nothing else runs, saves
            // included.
            if (!_settings.Enabled.Value)
            {
                if (_phone != null) _phone.Shutdown();
                return;
            }
            // Outside a game the phone still ticks, but no engine is created or touched.
            if (!inGame)
            {
                if (_phone != null) _phone.Tick();
                return;
            }

            try
            {
                if (_phone != null)
                {
                    _phone.Tick();
                    _phone.TickPhysicalButton();
                }

                // Must come before the sync tick and the sensors, because it may replace _engine
                // for a new or replaced slot.
                EnsureEngine();
                if (_sync != null) _sync.Tick();
                if (_engine == null || _sensor == null) return;

                int day = GameBridge.Day();
                // Day 0 or below means the world day is not ready, so there is no sensing or day
                // tick until it is.
                if (day <= 0) return;

                _sensor.Tick(Time.unscaledTime, day);
                if (_officers != null) _officers.Tick(Time.unscaledTime, day);

                try { OppWeapons.Tick(_engine, _sensor, day); }
                catch (Exception ex) { DebugLog("loadout tick failed: " + ex.Message); }

                // Picks up changes that the sensor and loadout ticks left on the engine, so the
                // autosave countdown starts.
                if (_engine.Dirty) MarkDirty();
                // Catches the engine up to the current day before the auto-result drain and the
                // encounter ticks read it.
                TickDays(day);
                ApplyAutoResults();

                // An open phone is passed to the visit ticks and cancels any robbery in progress,
                // so no aim hold can run while the player is in the app.
                bool phoneOpen = _phone != null && _phone.IsShowing;
                try { PoliceBribe.Tick(_engine, _officers, _settings); }
                catch (Exception ex) { DebugLog("bribe tick failed: " + ex.Message); }
                try { EncounterDirector.Tick(_engine, _sensor, _settings, day, phoneOpen); }
                catch (Exception ex) { DebugLog("encounter director failed: " + ex.Message); }
                try { PoliceVisit.Tick(_engine, _officers, _settings, day, phoneOpen); }
                catch (Exception ex) { DebugLog("police visit failed: " + ex.Message); }
                ResolutionResult robberyResult;
                if (phoneOpen)
                {
                    Robbery.Cancel();
                    robberyResult = null;
                }
                else
                {
                    robberyResult = Robbery.Tick(this, _engine, _settings);
                }
                // Robbery effects are applied here directly rather than through ApplyResult, so no
                // phone result is shown for them.
                if (robberyResult != null)
                {
                    GameActions.Apply(robberyResult.Effects, _sensor, _settings);
                    MarkDirty();
                }
                // Drains everything the ticks above emitted; a Surfaced event may open the ledger.
                ProcessEvents(true);

                // Saves only once _nextSave has passed, which MarkDirty sets 2 seconds ahead, so
                // changes within that window share one write.
                if (_dirty || _engine.Dirty)
                {
                    if (Time.unscaledTime >= _nextSave) SaveNow(false);
                }

                if (Input.GetKeyDown(_toggleKey) && _phone != null)
                    _phone.ToggleLedger();
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Update failed: " + ex);
            }
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Scene reload discards world-bound references, so bind fresh ones from the still valid engine.
            if (_engine == null) return;
            try
            {
                ResetTransientRuntime();
                LoggerInstance.Msg("[scene] transient runtime reset for " + sceneName + ".");
            }
            catch (Exception ex)
            {
                DebugLog("scene reset failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Draws the three on-screen hints in turn. Each is isolated, so one failure still lets the
        /// others draw, and its warning is logged only the first time.
        /// </summary>
        public override void OnGUI()
        {
            if (_settings == null || !_settings.Enabled.Value) return;
            if (!GameBridge.InGame()) return;
            bool phoneOpen = _phone != null && _phone.IsShowing;
            try { Robbery.DrawHint(_settings, phoneOpen); }
            catch (Exception ex)
            {
                if (!_hintWarned)
                {
                    _hintWarned = true;
                    LoggerInstance.Warning("Robbery hint draw failed: " + ex.Message);
                }
            }
            try { EncounterDirector.DrawHint(_settings, phoneOpen); }
            catch (Exception ex)
            {
                if (!_visitHintWarned)
                {
                    _visitHintWarned = true;
                    LoggerInstance.Warning("Visit hint draw failed: " + ex.Message);
                }
            }
            try { PoliceBribe.DrawHint(); }
            catch (Exception ex)
            {
                if (!_bribeHintWarned)
                {
                    _bribeHintWarned = true;
                    LoggerInstance.Warning("Bribe hint draw failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A forced save writes the ledger on exit even when nothing was marked dirty; SaveNow
        /// still does nothing without an engine or slot.
        /// </summary>
        public override void OnApplicationQuit()
        {
            if (_sync != null) _sync.Dispose();
            if (_phone != null) _phone.Shutdown();
            SaveNow(true);
        }

        // ── Engine lifecycle ────────────────────────────────────────────

        private void EnsureEngine()
        {
            // Without a slot name no save is active, and any existing engine is kept untouched.
            string slot = GameBridge.SlotName();
            if (string.IsNullOrEmpty(slot)) return;

            // SaveCreatedTicks identifies the save file itself. Zero or below means unknown and
            // turns off the identity checks below.
            long tick = GameBridge.SaveCreatedTicks();

            // Fast path: the same slot with the same or an unknown save identity returns at once,
            // so this call is cheap every frame.
            if (_engine != null && slot == _slot)
            {
                // Same slot name, but is this the same save file? A new game reuses slot_1.
                if (tick > 0 && _engine.State.SaveCreatedTicks > 0 && tick != _engine.State.SaveCreatedTicks)
                {
                    LoggerInstance.Warning("The save in " + slot + " was replaced by a different game; archiving the old ledger and starting a new one.");
                    _store.Archive(slot);
                    // Clearing _engine and _slot means the code below neither saves the old ledger
                    // over the archive nor keeps it, and goes straight to loading for this slot.
                    _engine = null;
                    _slot = null;
                    _dirty = false;
                    if (_phone != null) _phone.Close();
                }
                else
                {
                    // A ledger that predates identity tracking adopts the current save's ticks, so
                    // later mismatches can be detected.
                    if (tick > 0 && _engine.State.SaveCreatedTicks == 0)
                    {
                        _engine.State.SaveCreatedTicks = tick;
                        MarkDirty();
                    }
                    return;
                }
            }

            // From here on the engine is being replaced, so the phone is closed before it loses
            // its binding.
            if (_phone != null) _phone.Close();

            // When switching from another slot, the previous ledger is written to its own slot
            // first, since _slot still names it.
            if (_engine != null && (_dirty || _engine.Dirty)) SaveNow(true);

            int day = GameBridge.Day();
            _slot = slot;
            bool replaced = false;

            List<string> warnings;
            // Load returns null when there is no usable ledger; problems are collected in warnings
            // and logged after the engine is built.
            GameState loaded = _store.Load(slot, out warnings);
            if (loaded != null)
            {
                bool stale = false;
                string why = null;
                // Three staleness tests, in order. Save ticks 5000 against ledger ticks 4000 means
                // a different save. Ledger ticks 0 on day 1 means a fresh game in a reused slot.
                // Day 5 with LastDay 7 fails 5 + 1 < 7, while LastDay 6 passes, which allows one
                // day of slack.
                if (tick > 0 && loaded.SaveCreatedTicks > 0 && tick != loaded.SaveCreatedTicks)
                {
                    stale = true; why = "the ledger was written for a different save";
                }
                else if (loaded.SaveCreatedTicks == 0 && day > 0 && day <= 2)
                {
                    // A brand-new save in a slot that once held a different one.
                    stale = true; why = "the ledger predates save-identity tracking";
                }
                else if (day > 0 && day + 1 < loaded.LastDay)
                {
                    stale = true; why = "the ledger is from day " + loaded.LastDay + " but this save is day " + day;
                }

                // A stale ledger is archived and discarded; replaced only changes the final log
                // line.
                if (stale)
                {
                    warnings.Add("Archived the ledger for " + slot + " because " + why +
                        ". A new game always starts with a clean slate.");
                    _store.Archive(slot);
                    loaded = null;
                    replaced = true;
                }
            }

            // ModVersion may be null or padded, so it is turned into a trimmed, non-null string
            // for the comparison below.
            string loadedVersion = loaded != null ? (loaded.ModVersion ?? "").Trim() : "";
            // Ledgers written by 1.2.0 may hold false handover grudges. Archive the file
            // unchanged, then repair those grudges and return the affected customers to watching.
            bool legacyRepair = loaded != null && loadedVersion == "1.2.0";
            if (legacyRepair)
            {
                _store.Archive(slot);
                // Archive reports failure through LastError instead of throwing; the repair still
                // goes ahead, with a warning.
                if (!string.IsNullOrEmpty(_store.LastError))
                    warnings.Add("Could not archive the 1.2.0 ledger before repair: " + _store.LastError);
            }
            int restoredWatching = 0;
            if (loaded != null)
            {
                // The engine is built from the loaded state with the current balance settings and
                // version string, and appends to the same warnings list.
                _engine = OppsEngine.Import(loaded, _settings.BuildBalance(), Info.Version.ToString(), warnings);
                if (tick > 0 && _engine.State.SaveCreatedTicks == 0)
                {
                    _engine.State.SaveCreatedTicks = tick;
                    MarkDirty();
                }
                if (legacyRepair)
                {
                    // restoredWatching is filled by reference, and the repaired ledger is saved at
                    // once rather than waiting for the autosave.
                    int repaired = _engine.RepairFalseHandoverCharges(day, ref restoredWatching);
                    MarkDirty();
                    LoggerInstance.Msg("1.2.0 handover repair: removed " + repaired +
                        " false grudge(s), restored " + restoredWatching +
                        " customer(s) to watching. The old ledger is archived.");
                    SaveNow(true);
                }
            }
            else
            {
                // The seed mixes slot, day and the current UTC ticks, so two new ledgers for the
                // same slot and day still draw different random sequences.
                _engine = OppsEngine.CreateNew(_settings.BuildBalance(), slot,
                    DeterministicRng.SeedFrom(slot + "|" + day + "|" + DateTime.UtcNow.Ticks), Info.Version.ToString());
                // A new ledger records the save identity and starts at the current day, so
                // TickDays does not replay earlier days.
                _engine.State.SaveCreatedTicks = tick;
                if (day > 0) _engine.State.LastDay = day;
            }

            for (int i = 0; i < warnings.Count; i++) LoggerInstance.Warning(warnings[i]);

            // Clears every subsystem and dedupe marker so nothing from the previous ledger carries
            // over; ResetRuntimeForEngine then rebuilds the sensors and rebinds the phone.
            OppWeapons.Reset();
            Robbery.ResetForLoad();
            EncounterDirector.ResetForLoad();
            _dirty = false;
            _lastDealKey = "";
            _lastDealFrame = -1;
            _lastSubmittedCustomer = "";
            _lastSubmittedContract = IntPtr.Zero;
            _lastSubmittedAt = 0f;
            _lastCancelledCustomer = "";
            _lastCancelledContract = IntPtr.Zero;
            _lastCancelledAt = 0f;
            ResetRuntimeForEngine();

            if (replaced) LoggerInstance.Msg("Old ledger for " + slot + " archived; this run starts with no opps.");
            LoggerInstance.Msg("Ledger for " + slot + ": " + _engine.Opps().Count + " opps, " +
                _engine.Watching().Count + " watching, heat " + Mathf.RoundToInt(_engine.Notoriety) + ".");
        }

        /// <summary>
        /// Used for every engine swap: it clears transient state and the dirty flag, because the
        /// new engine has just been loaded or created.
        /// </summary>
        private void ResetRuntimeForEngine()
        {
            ResetTransientRuntime();
            _dirty = false;
        }

        /// <summary>
        /// Clears everything tied to the live world or the previous engine: subsystem state, a
        /// pending visit, all deal dedupe markers and both sensors, which are rebuilt around the
        /// current _engine. The engine and its ledger are kept.
        /// </summary>
        private void ResetTransientRuntime()
        {
            OppWeapons.Reset();
            Robbery.ResetForLoad();
            EncounterDirector.ResetForLoad();
            PoliceVisit.ResetForLoad();
            _pendingVisit = "";
            _lastDealKey = "";
            _lastDealFrame = -1;
            _lastDealAt = 0f;
            _lastSubmittedCustomer = "";
            _lastSubmittedContract = IntPtr.Zero;
            _lastSubmittedAt = 0f;
            _lastCancelledCustomer = "";
            _lastCancelledContract = IntPtr.Zero;
            _lastCancelledAt = 0f;
            _sensor = new PlayerSensor(_engine);
            _officers = new OfficerSensor(_engine);
            PoliceBribe.ResetForLoad();
            if (_phone != null) _phone.Bind(_engine);
        }

        internal bool HasEngine { get { return _engine != null; } }

        // ── Lobby sync ──────────────────────────────────────────────────

        /// <summary>Host: encodes the authoritative ledger for a joiner. Null when not applicable.</summary>
        internal List<string> BuildLedgerSnapshot(string nonce)
        {
            // Only a host with a bound slot answers, so clients and calls before loading get null.
            // The exported state is encoded by SaveCodec, compressed, and wrapped with the
            // requester's nonce by the sync protocol.
            if (_engine == null || string.IsNullOrEmpty(_slot)) return null;
            if (!GameBridge.IsHost()) return null;
            try
            {
                byte[] gz = LobbyLedgerSync.Compress(SaveCodec.Encode(_engine.Export(_slot), false));
                return LedgerSyncProtocol.Encode(nonce, gz);
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("[sync] could not build the ledger snapshot: " + ex.Message);
                return null;
            }
        }

        /// <summary>A joiner adopts the host's ledger in place of its own stale one.</summary>
        internal bool AdoptHostLedger(string json, bool announce = true)
        {
            if (_engine == null || string.IsNullOrEmpty(json)) return false;
            if (GameBridge.IsHost()) return false;             // the host is already authoritative

            string slot = GameBridge.SlotName();
            if (string.IsNullOrEmpty(slot)) return false;

            List<string> warnings;
            // A null decode rejects the snapshot; other decode problems arrive as warnings and are
            // inspected next.
            GameState loaded = SaveCodec.Decode(json, out warnings);
            if (loaded == null) return false;
            // Adopting an empty ledger from an unreadable snapshot would silently wipe a
            // joiner's own local history.
            if (warnings.Exists(delegate(string w)
                { return w.IndexOf("not valid JSON", StringComparison.OrdinalIgnoreCase) >= 0; }))
            {
                LoggerInstance.Warning("[sync] rejected the host snapshot: invalid JSON.");
                return false;
            }

            // Same identity rules as a local load: differing known save ticks, or a different slot
            // name compared case-insensitively, reject the snapshot, while unknown values on
            // either side pass.
            long localTick = GameBridge.SaveCreatedTicks();
            if (localTick > 0 && loaded.SaveCreatedTicks > 0 && localTick != loaded.SaveCreatedTicks)
            {
                LoggerInstance.Warning("[sync] rejected the host snapshot: it belongs to a different save.");
                return false;
            }
            if (!string.IsNullOrEmpty(loaded.SaveSlot) &&
                !string.Equals(loaded.SaveSlot, slot, StringComparison.OrdinalIgnoreCase))
            {
                LoggerInstance.Warning("[sync] rejected the host snapshot: slot " + loaded.SaveSlot
                    + " does not match " + slot + ".");
                return false;
            }

            try
            {
                OppsEngine engine = OppsEngine.Import(loaded, _settings.BuildBalance(),
                    Info.Version.ToString(), warnings);
                // A snapshot without identity adopts this client's save ticks.
                if (localTick > 0 && engine.State.SaveCreatedTicks == 0)
                    engine.State.SaveCreatedTicks = localTick;

                for (int i = 0; i < warnings.Count; i++)
                    LoggerInstance.Warning("[sync] " + warnings[i]);

                // A visit waiting to open would be lost when the runtime is reset for the new
                // engine, so carry it across.
                string pendingVisit = _pendingVisit;
                _engine = engine;
                _slot = slot;
                ResetRuntimeForEngine();
                _pendingVisit = pendingVisit;
                // Written to this client's slot at once, so a later local load or refresh starts
                // from the host's copy.
                SaveNow(true);

                LoggerInstance.Msg("[sync] adopted the host ledger for " + slot + ": " +
                    engine.Opps().Count + " opps, " + engine.Watching().Count +
                    " watching, heat " + Mathf.RoundToInt(engine.Notoriety) + ".");
                if (announce && _phone != null)
                {
                    _phone.ShowMessage("Ledger synced", "You now see the host's opps, history and watchers.");
                    if (_phone.IsShowing) _phone.ShowLedger();
                }
                if (announce) GameBridge.Notify("Ledger synced", "The host's ledger is now on this screen.");
                // afterSnapshot is true, so a pending visit that this ledger does not hold is
                // dropped instead of waiting further.
                TryOpenPendingVisit(true);
                return true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("[sync] could not import the host ledger: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Phone escape hatch equivalent to reloading the active save. The local ledger is
        /// reloaded from disk when its metadata matches; a joiner additionally asks the host
        /// for its authoritative copy.
        /// </summary>
        private void RefreshLedger()
        {
            string slot = GameBridge.SlotName();
            if (string.IsNullOrEmpty(slot) || _engine == null)
            {
                LedgerMessage("Refresh", "The ledger is not loaded yet. Wait for the save to finish loading.");
                return;
            }

            // The current ledger is written first, so the reload reads back the live state and
            // mainly rebuilds the runtime around it.
            SaveNow(true);
            bool loadedLocal = ReloadLocalLedger(slot);
            if (GameBridge.IsHost())
            {
                LedgerMessage("Refresh", loadedLocal
                    ? "Reloaded this save's ledger from disk."
                    : "No local ledger file was found; the current ledger was kept.");
            }
            else
            {
                // Clients also request the host's snapshot, and AdoptHostLedger replaces the
                // reloaded copy when it arrives.
                if (_sync != null) _sync.Request(true);
                LedgerMessage("Refresh", loadedLocal
                    ? "Local ledger reloaded. Asking the host for its copy..."
                    : "No local ledger file yet. Asking the host for its copy...");
            }
        }

        /// <summary>
        /// Returns false and keeps the current engine when the file is missing, unreadable, from
        /// another save or slot, or fails to import; only a full success swaps the engine.
        /// </summary>
        private bool ReloadLocalLedger(string slot)
        {
            List<string> warnings;
            GameState loaded = _store.Load(slot, out warnings);
            if (loaded == null)
            {
                for (int i = 0; i < warnings.Count; i++) LoggerInstance.Warning(warnings[i]);
                return false;
            }

            long tick = GameBridge.SaveCreatedTicks();
            if (tick > 0 && loaded.SaveCreatedTicks > 0 && tick != loaded.SaveCreatedTicks)
            {
                LoggerInstance.Warning("[refresh] the local ledger belongs to a different save; it was not loaded.");
                return false;
            }
            if (!string.IsNullOrEmpty(loaded.SaveSlot) &&
                !string.Equals(loaded.SaveSlot, slot, StringComparison.OrdinalIgnoreCase))
            {
                LoggerInstance.Warning("[refresh] the local ledger is for slot " + loaded.SaveSlot + ", not " + slot + "; it was not loaded.");
                return false;
            }

            try
            {
                OppsEngine engine = OppsEngine.Import(loaded, _settings.BuildBalance(),
                    Info.Version.ToString(), warnings);
                if (tick > 0 && engine.State.SaveCreatedTicks == 0) engine.State.SaveCreatedTicks = tick;
                for (int i = 0; i < warnings.Count; i++) LoggerInstance.Warning("[refresh] " + warnings[i]);
                _engine = engine;
                _slot = slot;
                ResetRuntimeForEngine();
                LoggerInstance.Msg("[refresh] reloaded " + slot + ": " + engine.Opps().Count + " opps, " + engine.Watching().Count + " watching.");
                return true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("[refresh] could not import the local ledger: " + ex.Message);
                return false;
            }
        }

        internal void LedgerMessage(string title, string body)
        {
            if (_phone != null) _phone.ShowMessage(title, body);
        }

        // ── Ticking and saving ──────────────────────────────────────────

        private void TickDays(int day)
        {
            // Ticks each missed day in order, capped to the last 31 days. For example, LastDay 10
            // and day 50 give from 11, which is 39 days behind, so from becomes 20 and days 20 to
            // 50 are ticked.
            int last = _engine.State.LastDay;
            // The same day or an earlier one, such as after loading an older save, ticks nothing.
            if (day <= last) return;

            int from = last + 1;
            if (day - from > 30) from = day - 30; // cap catch-up after a long gap
            bool localDemands = _settings == null || !_settings.PersonalDemands.Value;
            for (int d = from; d <= day; d++)
            {
                // Cash is read from the game on each tick, so every caught-up day sees the current
                // amount, not a historic one.
                _engine.TickDay(d, GameBridge.Cash(), localDemands);
                MarkDirty();
            }
        }

        /// <summary>
        /// Starts the 2-second autosave countdown only on the first change after a save. Later
        /// changes do not push it back, so steady activity still saves every couple of seconds.
        /// </summary>
        private void MarkDirty()
        {
            if (_dirty) return;
            _dirty = true;
            _nextSave = Time.unscaledTime + 2f;
        }

        /// <summary>
        /// force skips only the dirty check, and nothing is saved without an engine or slot.
        /// Success clears both dirty flags and sets the next timed save 20 seconds out; a failure
        /// is logged and retried after 10 seconds.
        /// </summary>
        private void SaveNow(bool force)
        {
            if (_engine == null || string.IsNullOrEmpty(_slot)) return;
            if (!force && !_dirty && !_engine.Dirty) return;

            try
            {
                if (_store.Save(_engine.Export(_slot), _slot))
                {
                    _engine.MarkSaved();
                    _dirty = false;
                    _nextSave = Time.unscaledTime + 20f;
                    DebugLog("saved " + _store.LastPath);
                }
                else
                {
                    LoggerInstance.Warning("Save failed: " + _store.LastError);
                    _nextSave = Time.unscaledTime + 10f;
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Save failed: " + ex);
                _nextSave = Time.unscaledTime + 10f;
            }
        }

        // ── Observed events ─────────────────────────────────────────────

        internal void HandleHandover(Il2CppScheduleOne.Economy.Customer customer, Il2CppScheduleOne.Quests.Contract contract, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance> items, bool handoverByPlayer, bool cancelled)
        {
            // Scores one player handover: it drops repeated deliveries, measures the relationship
            // drop, quantity match and lowest delivered quality against the contract, then records
            // a DealObservation, drains events and shares the deal. The pointer checks run before
            // the engine is touched. The signature check near the end runs after ObserveCustomer
            // has updated the customer but before the deal is scored.
            if (_engine == null || _settings == null || !_settings.Enabled.Value) return;

            // Only handovers made by this player are scored here; other peers share theirs
            // through the ledger sync.
            if (!handoverByPlayer) return;

            // A customer without an id, or a missing contract, ends here, so everything below can
            // rely on both.
            string id = GameBridge.IdOf(customer);
            if (string.IsNullOrEmpty(id) || contract == null) return;

            if (contract != null)
            {
                // A submit for customer c1 with contract P, then a cancel for the same pair 3
                // seconds later, makes lateCancel true and the cancel is ignored; 6 seconds later
                // it would be scored as its own cancellation.
                bool repeatSubmit = !cancelled &&
                    id == _lastSubmittedCustomer &&
                    contract.Pointer == _lastSubmittedContract &&
                    Time.unscaledTime - _lastSubmittedAt < 5f;
                bool repeatCancel = cancelled &&
                    id == _lastCancelledCustomer &&
                    contract.Pointer == _lastCancelledContract &&
                    Time.unscaledTime - _lastCancelledAt < 5f;
                // Some clients deliver the handover delegate and automatic completion as separate
                // submit and cancel events for one contract. Treat that as one business outcome;
                // otherwise the customer worsens and rebounds within the same delivery.
                bool lateCancel = cancelled &&
                    id == _lastSubmittedCustomer &&
                    contract.Pointer == _lastSubmittedContract &&
                    Time.unscaledTime - _lastSubmittedAt < 5f;
                if (repeatSubmit || repeatCancel || lateCancel) return;
                // Only outcomes that pass all three checks update the markers, so a dropped
                // duplicate does not extend its own 5-second window.
                if (cancelled)
                {
                    _lastCancelledCustomer = id;
                    _lastCancelledContract = contract.Pointer;
                    _lastCancelledAt = Time.unscaledTime;
                }
                else
                {
                    _lastSubmittedCustomer = id;
                    _lastSubmittedContract = contract.Pointer;
                    _lastSubmittedAt = Time.unscaledTime;
                }
            }

            int day = GameBridge.Day();
            CustomerProfile profile = PlayerSensor.BuildProfile(customer, day);
            // The earlier relationship comes from the stored record and is read before
            // ObserveCustomer runs. For a customer seen for the first time it falls back to the
            // fresh reading, which gives a drop of 0.
            CustomerRecord record = _engine.State.Find(id);
            float before = record != null ? record.LastKnownRelationship : profile.Relationship;
            _engine.ObserveCustomer(profile, day, true);

            // The relationship read after the handover already reflects the deal; the drop is
            // measured from the last known value.
            float drop = Math.Max(0f, before - profile.Relationship);

            // Cancelled handovers keep match 1 and units 0. A submit with no item list gets match
            // 0, while a failed read is counted as a full match of 1.
            float match = 1f;
            int units = 0;
            if (!cancelled)
            {
                try
                {
                    if (contract != null && items != null)
                        match = contract.GetProductListMatch(items, ref units);
                    else
                        match = 0f;
                }
                catch (Exception ex)
                {
                    DebugLog("match read failed: " + ex.Message);
                    match = 1f;
                }

                // The live handover validates the real product list. Some clients return a
                // low raw quantity ratio for a visually exact item set; never turn that into
                // a one-quality grudge when the game itself accepted the contract.
                try
                {
                    if (contract != null && items != null
                        && contract.DoesProductListMatchSpecified(items, false))
                    {
                        match = 1f;
                        // units keeps the game's count when it reported one and otherwise falls
                        // back to the number of item instances handed over.
                        if (units <= 0) units = items.Count;
                    }
                }
                catch (Exception ex)
                {
                    DebugLog("contract match validation failed: " + ex.Message);
                }
            }

            // Score only the items the contract asks for. Extra items added on top must not set
            // the quality standard; the contract's own product list defines what the customer
            // expects, and everything else is neutral.
            HashSet<string> contractIds = new HashSet<string>();
            // If the product list cannot be read, contractIds stays empty and every product item
            // is scored.
            try
            {
                Il2CppScheduleOne.Product.ProductList required = contract != null ? contract.ProductList : null;
                if (required != null && required.entries != null)
                {
                    for (int e = 0; e < required.entries.Count; e++)
                    {
                        Il2CppScheduleOne.Product.ProductList.Entry entry = required.entries[e];
                        if (entry != null && !string.IsNullOrEmpty(entry.ProductID)) contractIds.Add(entry.ProductID);
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog("contract product list read failed: " + ex.Message);
            }

            // lowest stays -1 until a product item is read; non-product items, and items that fail
            // to read in the empty catch, are skipped.
            int lowest = -1;
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    try
                    {
                        Il2CppScheduleOne.Product.ProductItemInstance product =
                            items[i].TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                        if (product == null) continue;
                        if (contractIds.Count > 0)
                        {
                            Il2CppScheduleOne.ItemFramework.ItemDefinition definition = product.Definition;
                            string productId = definition != null ? definition.ID : null;
                            if (string.IsNullOrEmpty(productId) || !contractIds.Contains(productId)) continue;
                        }
                        // Quality is compared as its integer value, so contracted items of quality
                        // 3 and 1 give lowest 1.
                        int q = (int)product.Quality;
                        if (lowest < 0 || q < lowest) lowest = q;
                    }
                    catch { }
                }
            }
            // The required tier comes from the customer's standards in the freshly built profile.
            int requiredQuality = Archetypes.RequiredQuality(profile.Standards);
            if (lowest < 0) lowest = requiredQuality; // nothing readable: treat as matching, never invent a grudge

            DealObservation deal = new DealObservation
            {
                CustomerId = id,
                Day = day,
                Cancelled = cancelled,
                HandoverByPlayer = true,
                QuantityMatch = Mathf.Clamp01(match),
                RelationshipDrop = drop,
                LowestQuality = lowest,
                RequiredQuality = requiredQuality,
                Payment = contract != null ? contract.Payment : 0f,
                Units = units,
                Drug = profile.Drug
            };

            // Signature of the scored outcome. For example, customer c1 on day 4, submitted, with
            // match 1 and lowest 2 gives c1|4|submitted|1.00|2.
            string key = id + "|" + day + "|" + (cancelled ? "cancelled" : "submitted") + "|" +
                         deal.QuantityMatch.ToString("0.00") + "|" + deal.LowestQuality;
            // One capture can be delivered twice in quick succession; without this an identical
            // handover scores twice.
            if (key == _lastDealKey &&
                (Time.frameCount == _lastDealFrame || Time.unscaledTime - _lastDealAt < 2f)) return;
            _lastDealKey = key;
            _lastDealFrame = Time.frameCount;
            _lastDealAt = Time.unscaledTime;

            DebugLog("handover " + id + " cancelled=" + cancelled + " match=" + deal.QuantityMatch +
                     " quality=" + lowest + "/" + requiredQuality + " byPlayer=" + handoverByPlayer);

            // The day is passed explicitly here; the remote path relies on the Day field inside
            // the observation instead.
            _engine.ObserveDeal(deal, day);
            ProcessEvents();
            MarkDirty();
            // Published after local scoring: a host rebroadcasts its ledger, and a client sends
            // the deal for the host to score on its own state.
            PublishDeal(deal);
        }

        /// <summary>Scores a cancelled contract as a player handover without items.</summary>
        internal void HandleHandoverCancelled(Il2CppScheduleOne.Economy.Customer customer, Il2CppScheduleOne.Quests.Contract contract)
        {
            if (customer == null || contract == null) return;
            HandleHandover(customer, contract, null, true, true);
        }

        private void Resolve(ResolutionKind kind)
        {
            // Phone callback: the case is resolved on this peer's engine first and then shared.
            // The host broadcasts its ledger, while a client asks the host to repeat the
            // resolution under the lower-case kind name.
            if (_engine == null) return;
            ResolveHost(kind);
            PublishAction("resolve", kind.ToString().ToLowerInvariant());
        }

        private void ResolveHost(ResolutionKind kind)
        {
            if (_engine == null) return;
            // Day and cash are read at the moment of resolution. ApplyResult shows the outcome,
            // and only an accepted one moves the encounter director on.
            ResolutionResult result = _engine.Resolve(kind, GameBridge.Day(), GameBridge.Cash());
            ApplyResult(result);
            if (result != null && result.Accepted)
                EncounterDirector.OnResolved(_engine, _sensor, kind);
        }

        private void SendGift(string id, float amount)
        {
            if (_engine == null) return;
            SendGiftHost(id, amount);
            // Round-trip formatting lets the host parse back the same float, and the host splits
            // at the last colon, so ids may contain colons.
            PublishAction("gift", id + ":" + amount.ToString("R", CultureInfo.InvariantCulture));
        }

        private void SendGiftHost(string id, float amount)
        {
            if (_engine == null) return;
            ResolutionResult result = _engine.SendGift(id, amount, GameBridge.Day(), GameBridge.Cash());
            ApplyResult(result);
        }

        private void CutLoose(string id)
        {
            if (_engine == null) return;
            CutLooseHost(id);
            PublishAction("cut", id);
        }

        private void CutLooseHost(string id)
        {
            if (_engine == null) return;
            ResolutionResult result = _engine.CutLoose(id, GameBridge.Day());
            ApplyResult(result);
        }

        /// <summary>Shares a resolved case with the server, or asks the server when this peer cannot grant.</summary>
        private void PublishAction(string kind, string arg)
        {
            if (_sync == null) return;
            if (GameBridge.IsHost()) { _sync.BroadcastLedger(); return; }
            _sync.RequestAction(kind, arg);
        }

        /// <summary>
        /// Host: reproduces a client's resolution so relationship and money stay authoritative.
        /// Only whitelisted kinds are honoured; everything else is ignored.
        /// </summary>
        internal bool ApplyRemoteAction(string kind, string arg)
        {
            // Only the five listed kinds do anything; a null engine, an empty kind or an unknown
            // kind returns false.
            if (_engine == null || string.IsNullOrEmpty(kind)) return false;
            switch (kind)
            {
                case "resolve":
                    ResolutionKind verb;
                    // The parse ignores case, so the lower-case name sent by Resolve maps back to
                    // the enum; unknown names are refused.
                    if (!Enum.TryParse(arg, true, out verb)) return false;
                    ResolveHost(verb);
                    return true;
                case "gift":
                    if (string.IsNullOrEmpty(arg)) return false;
                    // c7:125.5 splits at the last colon into id c7 and amount 125.5; a leading or
                    // trailing colon leaves one side empty and is refused.
                    int split = arg.LastIndexOf(':');
                    if (split <= 0 || split >= arg.Length - 1) return false;
                    float amount;
                    if (!float.TryParse(arg.Substring(split + 1), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out amount)) return false;
                    SendGiftHost(arg.Substring(0, split), amount);
                    return true;
                case "cut":
                    if (string.IsNullOrEmpty(arg)) return false;
                    CutLooseHost(arg);
                    return true;
                case "encounter":
                    return BeginEncounterHost(arg);
                case "deal":
                    // Deliveries observed on a client are scored here so their effects change the
                    // same relationship/money/grudge state on the host.
                    return ApplyRemoteDeal(arg);
                default:
                    return false;
            }
        }

        /// <summary>Host: scores a delivery reported by a client. Sanity-checked, host only.</summary>
        private bool ApplyRemoteDeal(string arg)
        {
            // The field order must match PublishDeal exactly. Any count other than 10 refuses the
            // message, and the drug field is taken as plain text.
            if (_engine == null || string.IsNullOrEmpty(arg)) return false;
            // id;cancelled;match;drop;lowest;required;payment;units;drug;day
            string[] parts = arg.Split(';');
            if (parts.Length != 10) return false;
            // Only the text 1 means cancelled; anything else counts as a submit.
            bool cancelled = parts[1] == "1";
            float match, drop, payment;
            int lowest, required, units, day;
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out match) ||
                !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out drop) ||
                !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out lowest) ||
                !int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out required) ||
                !float.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out payment) ||
                !int.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out units) ||
                !int.TryParse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out day)) return false;
            DealObservation deal = new DealObservation {
                CustomerId = parts[0], Cancelled = cancelled, HandoverByPlayer = true,
                QuantityMatch = match, RelationshipDrop = drop, LowestQuality = lowest,
                RequiredQuality = required, Payment = payment, Units = units,
                Drug = parts[8], Day = day };
            string key = deal.CustomerId + "|" + deal.Day + "|" + (deal.Cancelled ? "cancelled" : "submitted") + "|" +
                         deal.QuantityMatch.ToString("0.00") + "|" + deal.LowestQuality;
            // Uses the same key as local handovers but checks only the time, and reports a
            // duplicate as handled, the same as a scored deal.
            if (key == _lastDealKey && Time.unscaledTime - _lastDealAt < 2f) return true;
            _lastDealKey = key;
            _lastDealAt = Time.unscaledTime;
            _engine.ObserveDeal(deal);
            ProcessEvents();
            MarkDirty();
            return true;
        }

        private void PublishDeal(DealObservation deal)
        {
            // Ids or drug names that contain the separator would shift the fields the host splits
            // on, so such deals are not shared at all.
            if (_sync == null || deal == null || string.IsNullOrEmpty(deal.CustomerId)) return;
            if (deal.CustomerId.IndexOf(';') >= 0 || (deal.Drug ?? "").IndexOf(';') >= 0) return;
            string arg = string.Join(";", new string[] {
                deal.CustomerId, deal.Cancelled ? "1" : "0",
                deal.QuantityMatch.ToString("R", CultureInfo.InvariantCulture),
                deal.RelationshipDrop.ToString("R", CultureInfo.InvariantCulture),
                deal.LowestQuality.ToString(CultureInfo.InvariantCulture),
                deal.RequiredQuality.ToString(CultureInfo.InvariantCulture),
                deal.Payment.ToString("R", CultureInfo.InvariantCulture),
                deal.Units.ToString(CultureInfo.InvariantCulture),
                deal.Drug ?? "",
                deal.Day.ToString(CultureInfo.InvariantCulture) });
            // The host has already scored the deal locally, so it only rebroadcasts its ledger.
            if (GameBridge.IsHost()) { _sync.BroadcastLedger(); return; }
            _sync.RequestAction("deal", arg);
        }

        private bool BeginEncounterHost(string id)
        {
            if (_engine == null || string.IsNullOrEmpty(id)) return false;
            int day = GameBridge.Day();
            if (day <= 0) return false;
            // A null from BeginEncounter means no encounter started for that id, and false is
            // returned.
            if (_engine.BeginEncounter(id, day, GameBridge.Cash()) == null) return false;
            // A remote visit does not open the ledger on this phone.
            ProcessEvents(false);
            MarkDirty();
            return true;
        }

        internal void NotifyVisit(string recordId, string targetKey)
        {
            if (_sync != null) _sync.NotifyVisit(recordId, targetKey);
        }

        internal void OpenPendingVisit(string recordId)
        {
            // Records the visit to open. If the engine already holds it as pending the ledger
            // opens now; otherwise the id waits for a later snapshot.
            _pendingVisit = recordId ?? "";
            TryOpenPendingVisit(false);
        }

        private void TryOpenPendingVisit(bool afterSnapshot)
        {
            if (string.IsNullOrEmpty(_pendingVisit) || _engine == null) return;
            Encounter encounter = _engine.PendingEncounter;
            // With afterSnapshot false an unmatched id keeps waiting. After a snapshot has been
            // adopted, a mismatch means the visit is not in this ledger and the id is dropped.
            if (encounter == null || !string.Equals(encounter.RecordId, _pendingVisit, StringComparison.Ordinal))
            {
                if (afterSnapshot) _pendingVisit = "";
                return;
            }
            _pendingVisit = "";
            if (_phone != null) _phone.ShowLedger();
        }

        // ── Safety nets ─────────────────────────────────────────────────

        private void ApplyAutoResults()
        {
            // Drains the cases the engine settled by itself. Accepted ones get their game effects
            // and count as Ignore for the encounter director; rejected ones are skipped without a
            // message.
            List<ResolutionResult> results = _engine.DrainAutoResults();
            for (int i = 0; i < results.Count; i++)
            {
                ResolutionResult result = results[i];
                if (result != null && result.Accepted)
                {
                    GameActions.Apply(result.Effects, _sensor, _settings);
                    EncounterDirector.OnResolved(_engine, _sensor, ResolutionKind.Ignore);
                    LoggerInstance.Msg("[expired] " + result.LogLine);
                    if (_phone != null && _phone.IsShowing)
                        _phone.ShowMessage(result.Title, result.LogLine);
                }
            }
            // Any drained result, accepted or not, makes the host rebroadcast so clients see the
            // settled cases.
            if (results.Count > 0 && GameBridge.IsHost() && _sync != null)
                _sync.BroadcastLedger();
        }

        private void ResetLedger()
        {
            string slot = GameBridge.SlotName();
            if (string.IsNullOrEmpty(slot)) return;
            int day = GameBridge.Day();

            // Clean-slate button: shelve the current file as a dated backup, bind a fresh ledger.
            // Archive is best-effort, but the player still receives a clean ledger even if the
            // old file cannot be moved; the reason is visible in the phone toast.
            EncounterDirector.Cancel();
            PoliceVisit.ResetForLoad();
            Robbery.ResetForLoad();
            OppWeapons.Reset();
            string archiveError = null;
            try
            {
                // Archive is called inside a try and its LastError is also checked, so both a
                // thrown error and a reported one end up in archiveError.
                _store.Archive(slot);
                if (!string.IsNullOrEmpty(_store.LastError)) archiveError = _store.LastError;
            }
            catch (Exception ex) { archiveError = ex.Message; }

            // The reset seed uses a fixed reset marker and the current UTC ticks in place of the
            // day.
            _engine = OppsEngine.CreateNew(_settings.BuildBalance(), slot,
                DeterministicRng.SeedFrom(slot + "|reset|" + DateTime.UtcNow.Ticks), Info.Version.ToString());
            // Unlike the load path, the save ticks are copied as they are, even when they are
            // unknown.
            _engine.State.SaveCreatedTicks = GameBridge.SaveCreatedTicks();
            if (day > 0) _engine.State.LastDay = day;
            _slot = slot;
            _dirty = false;
            _lastDealKey = "";
            _lastDealFrame = -1;
            _lastSubmittedCustomer = "";
            _lastSubmittedContract = IntPtr.Zero;
            _lastSubmittedAt = 0f;
            _lastCancelledCustomer = "";
            _lastCancelledContract = IntPtr.Zero;
            _lastCancelledAt = 0f;
            _sensor = new PlayerSensor(_engine);
            _officers = new OfficerSensor(_engine);
            PoliceBribe.ResetForLoad();
            if (_phone != null) _phone.Bind(_engine);
            // A forced save writes the clean ledger to the slot at once, so the next load reads
            // the new file.
            SaveNow(true);

            if (_phone != null)
                _phone.ShowMessage("Ledger reset",
                    archiveError == null
                        ? "The old ledger is archived and this save now has a clean slate."
                        : "The old file could not be archived, but a clean ledger was written in its place.");
            if (archiveError != null)
                LoggerInstance.Warning("Ledger reset could not archive the old file: " + archiveError);
            LoggerInstance.Warning("Ledger reset for " + slot + " at Day " + day +
                "; the old file was archived when possible.");
            GameBridge.Notify("Ledger reset", "This save now starts with a clean ledger.");
        }

        private void ApplyResult(ResolutionResult result)
        {
            ApplyResult(result, true);
        }

        /// <summary>
        /// Bribe results apply the same effects and events but never show anything on the phone.
        /// </summary>
        internal void HandleBribeResult(ResolutionResult result)
        {
            ApplyResult(result, false);
        }

        private void ApplyResult(ResolutionResult result, bool showPhone)
        {
            // Rejected results show only their narrative and change no state. Accepted ones apply
            // effects on the host, or on any peer when HostOnly is off; a client under HostOnly
            // keeps the ledger change but leaves money and relationships to the host.
            if (result == null) return;
            if (!result.Accepted)
            {
                if (showPhone && _phone != null) _phone.ShowMessage(result.Title, result.Narrative);
                DebugLog("rejected: " + result.Title);
                return;
            }

            if (!_settings.HostOnly.Value || GameBridge.IsHost())
            {
                GameActions.Apply(result.Effects, _sensor, _settings);
            }
            else if (!_warnedClient)
            {
                _warnedClient = true;
                LoggerInstance.Warning("Client-side ledger: money and relationships are host-authoritative, so effects are not applied here.");
            }

            if (showPhone && _phone != null) _phone.ShowResult(result);
            // Events are drained right after the effects, so toasts and a possible ledger open
            // follow the same result.
            ProcessEvents();
            MarkDirty();
        }

        private void ProcessEvents(bool openEncounter = true)
        {
            if (_engine == null) return;
            List<EngineEvent> events = _engine.DrainEvents();
            for (int i = 0; i < events.Count; i++)
            {
                EngineEvent ev = events[i];
                LoggerInstance.Msg("[" + ev.Kind + "] " + ev.Text + (string.IsNullOrEmpty(ev.SubText) ? "" : " (" + ev.SubText + ")"));

                // A Surfaced event opens the ledger unless openEncounter is false or an active
                // encounter targets another player.
                if (ev.Kind == EngineEventKind.Surfaced && _phone != null && openEncounter)
                    if (!EncounterDirector.IsActive || EncounterDirector.TargetIsLocal) _phone.ShowLedger();

                // Toasts need both the notifications setting and the event's own Toast flag; the
                // log line is written either way.
                if (_settings != null && _settings.Notifications.Value && ev.Toast)
                    GameBridge.Notify(NotificationTitle(ev.Kind), ev.Text);
            }
        }

        /// <summary>
        /// Maps each event kind to its toast title; kinds without a case get the add-on's name.
        /// </summary>
        private static string NotificationTitle(EngineEventKind kind)
        {
            switch (kind)
            {
                case EngineEventKind.Watching: return "A customer turned";
                case EngineEventKind.Escalated: return "An opp escalated";
                case EngineEventKind.Surfaced: return "They came to collect";
                case EngineEventKind.Crossed: return "Back from the dead";
                case EngineEventKind.Pact: return "A blood pact";
                case EngineEventKind.Truce: return "A truce";
                case EngineEventKind.CutLoose: return "Cut loose";
                case EngineEventKind.Dissolved: return "Settled";
                case EngineEventKind.Scar: return "A scar";
                case EngineEventKind.Robbed: return "Robbed at gunpoint";
                case EngineEventKind.PoliceNoticed: return "They noticed";
                default: return "Schedule 1 Opps";
            }
        }

        internal void OnHomeScreenStarted(Il2CppScheduleOne.UI.Phone.HomeScreen home)
        {
            // Forwarded from the phone's home-screen hook, and ignored while the add-on is
            // disabled.
            if (_settings == null || !_settings.Enabled.Value) return;
            if (_phone != null) _phone.OnHomeScreenStarted(home);
        }

        internal static void Log(string message)
        {
            if (Instance != null) Instance.LoggerInstance.Msg(message);
        }

        internal static void DebugLog(string message)
        {
            // Writes only while debug logging is enabled, so the many failure messages sent here
            // are silent by default.
            if (Instance == null) return;
            if (Instance._settings != null && Instance._settings.DebugLogging.Value)
                Instance.LoggerInstance.Msg("[debug] " + message);
        }
    }
}
