/*
 * The per-frame half of the phone app. With the start hook, OnHomeScreenStarted builds the page
 * and icon as soon as the home screen has run its own Start. TickCore keeps a pending ledger
 * request moving, drops a setup whose home screen, page or icon went away, keeps a built icon
 * registered and the showing page's summary current, and, while nothing is built, finds the home
 * screen itself and builds once its native state is ready (the fallback when the hook is missing).
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using NativePhone = Il2CppScheduleOne.UI.Phone.Phone;

namespace Schedule1Opps
{
    internal sealed partial class OppsPhoneApp
    {
        /// <summary>
        /// How long TickCore leaves a ready home screen to the start hook before building on it
        /// itself.
        /// </summary>
        private const float StartGraceSeconds = 2f;
        /// <summary>
        /// Seconds between summary refreshes while the page shows, so the header follows the day
        /// and heat and an expired footer message gives way to the totals.
        /// </summary>
        private const float SummarySeconds = 0.5f;
        /// <summary>
        /// How long a found home screen may stay unready before the one-time warning, and the gap
        /// between the debug lines that say what it still lacks.
        /// </summary>
        private const float CoreWarnSeconds = 15f;
        private const float DiagnosticSeconds = 10f;

        /// <summary>
        /// The start hook's path. A start for the home screen already built on only re-applies the
        /// registration its own Start may have reset. While a setup built from a start is alive,
        /// starts of other home screens are ignored until Detach; a setup the fallback built gives
        /// way to the started one. An unready home screen is left to TickCore.
        /// </summary>
        internal void OnHomeScreenStarted(HomeScreen home)
        {
            if (home == null)
            {
                return;
            }

            if (!this._loggedStartSeen)
            {
                this._loggedStartSeen = true;
                OppsMod.Log("[phone] home screen start seen.");
            }

            IntPtr pointer = ((Il2CppObjectBase)home).Pointer;
            if (this._started && this._homeScreen != null && pointer == this._startedHomePointer)
            {
                this._nextIconCheck = 0f;
                this.EnsureRegistered(home);
                return;
            }

            if (this._started && this._homeScreen != null && this._firstStartHandled)
            {
                this._ignoredHomePointer = pointer;
                return;
            }

            if (!NativeReady(home))
            {
                this._nextInitAttempt = 0f;
                return;
            }

            this.Build(home, pointer);
            this._firstStartHandled = this._started;
        }

        /// <summary>
        /// Called by Tick every frame. Each native probe that can fail without harm has its own
        /// guard, so the once-only warning in Tick is kept for real faults.
        /// </summary>
        private void TickCore()
        {
            this.TryShowLedger();
            float now = Time.unscaledTime;

            // A home screen destroyed with its scene compares equal to null, as does a destroyed
            // page or icon, and Shutdown leaves the home screen cleared; any of these drops the
            // setup so a fresh one is built.
            if (this._started && (this._homeScreen == null || this._panel == null || this._icon == null))
            {
                OppsMod.DebugLog("phone app lost its home screen, page or icon; detaching.");
                this.Detach();
                this._started = false;
            }

            if (this._started)
            {
                this.EnsureRegistered(this._homeScreen);
                // Attaches the phone handlers again when the phone was missing at setup or has
                // been replaced since.
                try
                {
                    if (NativePhone.InstanceExists && ((Il2CppObjectBase)NativePhone.Instance).Pointer != this._phonePointer)
                    {
                        this.Unsubscribe();
                        this.Subscribe();
                    }
                }
                catch
                {
                }

                if (this.IsShowing)
                {
                    if (!this._loggedPageShown)
                    {
                        this._loggedPageShown = true;
                        this.LogPageState("ledger page shown");
                    }

                    if (now >= this._nextSummaryRefresh)
                    {
                        this._nextSummaryRefresh = now + SummarySeconds;
                        this.RefreshSummary();
                    }
                }
                return;
            }

            if (now < this._nextInitAttempt || !GameBridge.InGame())
            {
                return;
            }

            this._nextInitAttempt = now + RetrySeconds;
            HomeScreen home = FindHomeScreen();
            if (home == null)
            {
                this._firstSeenAt = 0f;
                if (!this._loggedNoHome)
                {
                    this._loggedNoHome = true;
                    OppsMod.Log("[phone] no phone home screen yet; the OPPS icon waits for it.");
                }
                return;
            }

            IntPtr pointer = ((Il2CppObjectBase)home).Pointer;
            if (pointer == this._ignoredHomePointer)
            {
                return;
            }

            if (this._firstSeenAt <= 0f)
            {
                this._firstSeenAt = now;
            }

            if (!NativeReady(home))
            {
                if (!this._warnedCore && now - this._firstSeenAt >= CoreWarnSeconds)
                {
                    this._warnedCore = true;
                    Warn("the phone home screen is still not ready; the OPPS icon will appear once it is.");
                }

                if (now >= this._nextDiagnosticAt)
                {
                    this._nextDiagnosticAt = now + DiagnosticSeconds;
                    string detail;
                    try
                    {
                        detail = "prefab=" + (home.appIconPrefab != null) + " container=" + (home.appIconContainer != null)
                            + " icons=" + (home.appIcons != null) + " panel=" + (home.uiPanel != null)
                            + " appsCanvas=" + (FindAppsCanvas(home) != null);
                    }
                    catch (Exception ex)
                    {
                        detail = ex.Message;
                    }
                    OppsMod.DebugLog("phone home screen not ready: " + detail);
                }
                return;
            }

            // The start hook gets the first chance, so with the hook installed the page is built
            // after the home screen's own Start.
            if (now - this._firstSeenAt < StartGraceSeconds)
            {
                return;
            }

            this._firstSeenAt = 0f;
            this.Build(home, pointer);
        }

        /// <summary>
        /// Runs Initialize and, when it left nothing built, marks this home screen so TickCore does
        /// not rebuild it and warn every second; its next Start or a Detach clears the mark.
        /// </summary>
        private void Build(HomeScreen home, IntPtr pointer)
        {
            this._ignoredHomePointer = IntPtr.Zero;
            this.Initialize(home);
            if (this._homeScreen == null)
            {
                this._started = false;
                this._ignoredHomePointer = pointer;
            }
        }
    }
}
