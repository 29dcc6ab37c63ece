/*
 * Adds a ledger page and a home-screen icon to the game's phone, built from the game's own icon
 * prefab and placed under the phone's apps canvas. Initialize finds the apps canvas, clears what
 * an earlier setup left behind, builds the page through the ledger, and then clones and registers
 * the icon; Teardown undoes all of this and clears every reference. Opening goes through SetOpen,
 * which turns the apps canvas on and the home screen off, turns the phone sideways and makes the
 * page the phone's active app; closing reverses each step. A hotkey request that arrives while the
 * phone is shut sets a pending flag and opens the phone first. The phone's close events and the
 * game's exit input feed back into Close or HidePage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Schedule1Opps.Core;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using GameInput = Il2CppScheduleOne.GameInput;
using NativeButton = UnityEngine.UI.Button;
using NativePhone = Il2CppScheduleOne.UI.Phone.Phone;
using NativeUI = Il2CppScheduleOne.UI;
using Text = UnityEngine.UI.Text;

namespace Schedule1Opps
{
    internal sealed partial class OppsPhoneApp
    {
        /// <summary>
        /// Background tint of the ledger page. It is applied over the white 1x1 sprite from
        /// GetSolidSprite, so this colour is what shows.
        /// </summary>
        private static readonly Color Panel = new Color(0.035f, 0.040f, 0.050f, 1f);
        /// <summary>
        /// Name given to the page object; DestroyExisting looks for it under the apps canvas to
        /// remove a page left from an earlier setup.
        /// </summary>
        private const string AppName = "OppsApp";
        /// <summary>
        /// Name given to the cloned icon; DestroyExisting searches the whole home screen for it
        /// before a new icon is made.
        /// </summary>
        private const string IconName = "OppsIcon";
        private const string IconLabel = "OPPS";
        /// <summary>
        /// Minimum number of seconds between the re-registration passes in EnsureRegistered.
        /// </summary>
        private const float RetrySeconds = 1f;

        /// <summary>
        /// Both sprites are built once and cached statically, so every instance and every rebuild
        /// of the page shares them.
        /// </summary>
        private static Sprite _iconSprite;
        private static Sprite _solidSprite;
        /// <summary>
        /// Holds the page's contents; this class only hosts them and routes open, refresh and close
        /// calls to it.
        /// </summary>
        private readonly OppsPhoneLedger _ledger;
        private HomeScreen _homeScreen;
        private Transform _appsCanvas;
        private Transform _iconContainer;
        private GameObject _panel;
        private GameObject _icon;
        private NativeButton _iconButton;
        private UISelectable _iconSelectable;
        /// <summary>
        /// The same delegate instance is added to the icon's onClick and later removed by Teardown,
        /// so it is kept in a field rather than recreated.
        /// </summary>
        private Action _iconClick;
        private OppsEngine _engine;
        private bool _showPending;
        /// <summary>
        /// Used with _showPending by TryShowLedger: the time of the next allowed retry and the time
        /// the request began, which sets the 15-second cutoff.
        /// </summary>
        private float _nextShowAttempt;
        private float _showPendingSince;
        private float _nextIconCheck;
        private bool _loggedPageShown;
        /// <summary>
        /// Handlers are kept in fields so Unsubscribe detaches the same managed handlers that
        /// Subscribe attached.
        /// </summary>
        private Action _closeAppsHandler;
        private Action _phoneClosedHandler;
        /// <summary>
        /// Keeps the converted exit delegate referenced so it can be passed back to
        /// DeregisterExitListener.
        /// </summary>
        private GameInput.ExitDelegate _exitDelegate;
        private bool _subscribed;
        private bool _exitRegistered;
        /// <summary>
        /// Set on the first registration attempt, even a failed one, so a failed registration is
        /// not retried until Unsubscribe clears it.
        /// </summary>
        private bool _exitAttempted;
        /// <summary>
        /// Native pointer of the phone the handlers were attached to; Unsubscribe resets it to
        /// zero.
        /// </summary>
        private IntPtr _phonePointer;
        private float _nextInitAttempt;
        private float _nextSummaryRefresh;
        private float _nextDiagnosticAt;
        private float _firstSeenAt;
        private bool _started;
        private bool _loggedStartSeen;
        private bool _loggedNoHome;
        private bool _warnedCore;
        private bool _warnedTick;
        private bool _firstStartHandled;
        /// <summary>
        /// Native pointer of the home screen that Initialize last built on. Detach clears the
        /// ignored pointer but leaves this one.
        /// </summary>
        private IntPtr _startedHomePointer;
        private IntPtr _ignoredHomePointer;

        public OppsPhoneApp(ModSettings settings, Func<float> cash,
            Action<ResolutionKind> resolve, Action<string, float> gift, Action<string> cut, Action refresh, Action reset)
        {
            // The ledger reads the engine through a lambda, not a copied value, so a later Bind is
            // seen without rebuilding. It also receives Close so its own controls can shut the
            // page.
            this._ledger = new OppsPhoneLedger(() => this._engine, settings, cash, resolve, gift, cut, refresh, reset, this.Close);
        }

        /// <summary>
        /// True only when the page is active in the hierarchy and the phone lists it as its active
        /// app; the phone itself may be closed. Any interop failure reads as closed.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                try
                {
                    return this._panel != null && this._panel.activeInHierarchy
                        && NativePhone.InstanceExists && NativePhone.ActiveApp == this._panel;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds the check that the phone itself is open, so a page left active inside a put-away
        /// phone counts as open but not as showing.
        /// </summary>
        public bool IsShowing
        {
            get
            {
                try
                {
                    return this.IsOpen && NativePhone.InstanceExists && NativePhone.Instance.IsOpen;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The summary refresh runs on every bind. The full ledger refresh runs only when the
        /// engine instance actually changed and the page is visible, so rebinding the same engine
        /// costs little.
        /// </summary>
        public void Bind(OppsEngine engine)
        {
            bool changed = !ReferenceEquals(this._engine, engine);
            this._engine = engine;
            this.RefreshSummary();
            if (changed && this._ledger != null && this._panel != null && this._panel.activeInHierarchy)
            {
                this._ledger.Refresh();
            }
        }

        /// <summary>
        /// Handles three cases. If the page is already showing, it refreshes in place. If the phone
        /// is open on another screen, it opens the page directly. If the phone is shut, it starts a
        /// pending request that opens the phone first and finishes once the phone reports open.
        /// </summary>
        public void ShowLedger()
        {
            if (!GameBridge.InGame())
            {
                OppsMod.Log("[ledger] not in a save; the ledger only opens on the phone in game.");
                return;
            }

            if (this.IsShowing)
            {
                this.RefreshSummary();
                if (this._ledger != null)
                {
                    this._ledger.Refresh();
                }
                return;
            }

            if (NativePhone.InstanceExists && NativePhone.Instance.IsOpen)
            {
                this.Open();
                return;
            }

            // The retry time is reset to zero so the TryShowLedger call below is not throttled.
            this._showPending = true;
            this._showPendingSince = Time.unscaledTime;
            this._nextShowAttempt = 0f;
            this.TryShowLedger();
        }

        /// <summary>
        /// The typing check comes first, so a hotkey letter typed into a text field neither closes
        /// nor opens the ledger. Closing from here shuts the whole phone, not just the page.
        /// </summary>
        public void ToggleLedger()
        {
            if (TypingInInputField())
            {
                return;
            }

            if (this.IsShowing)
            {
                this.ClosePhone();
                return;
            }

            if (!this.CanOpenFromHotkey())
            {
                return;
            }

            this.ShowLedger();
        }

        /// <summary>
        /// Refuses when the player is outside a save, the window lacks focus, the cursor is shown,
        /// or the pause menu, phone, gameplay menu, storage, text input or a clipboard screen is
        /// open. Any exception while probing also refuses, so a failed probe never opens the phone
        /// over another screen.
        /// </summary>
        public bool CanOpenFromHotkey()
        {
            try
            {
                if (!GameBridge.InGame())
                {
                    return false;
                }

                if (!Application.isFocused)
                {
                    return false;
                }

                if (MouseController.IsMouseVisible)
                {
                    return false;
                }

                if (AnotherMenuOpen())
                {
                    return false;
                }

                if (NativePhone.InstanceExists && NativePhone.Instance.IsOpen)
                {
                    return false;
                }

                if (GameplayMenu.InstanceExists && GameplayMenu.Instance.IsOpen)
                {
                    return false;
                }

                if (StorageMenu.InstanceExists && StorageMenu.Instance.IsOpen)
                {
                    return false;
                }

                if (TextInputScreen.InstanceExists && TextInputScreen.Instance.IsOpen)
                {
                    return false;
                }

                if (ClipboardScreenOpen())
                {
                    return false;
                }

                if (TypingInInputField())
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans every loaded clipboard screen, because no single instance is asked here. An
        /// exception counts as none open.
        /// </summary>
        private static bool ClipboardScreenOpen()
        {
            try
            {
                NativeUI.Management.ClipboardScreen[] screens = UnityEngine.Object.FindObjectsOfType<NativeUI.Management.ClipboardScreen>();
                foreach (NativeUI.Management.ClipboardScreen screen in screens)
                {
                    if (screen != null && screen.IsOpen)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True while an IME composition is active, or when the selected object or one of its
        /// parents holds a focused input field.
        /// </summary>
        private static bool TypingInInputField()
        {
            try
            {
                if (UnityEngine.Input.imeIsSelected)
                {
                    return true;
                }

                EventSystem es = EventSystem.current;
                if (es == null)
                {
                    return false;
                }

                GameObject selectedObj = es.currentSelectedGameObject;
                if (selectedObj == null || !selectedObj.activeInHierarchy)
                {
                    return false;
                }

                // Walks up from the selected object, since focus may sit on a child of the input
                // field's object.
                for (Transform t = selectedObj.transform; t != null; t = t.parent)
                {
                    Component[] comps = t.GetComponents<Component>();
                    foreach (Component c in comps)
                    {
                        if (c == null)
                        {
                            continue;
                        }

                        // The TextMeshPro field is matched by type name and read through
                        // reflection, so no compile-time reference to its type is needed.
                        if (c.GetType().Name == "TMP_InputField")
                        {
                            try
                            {
                                PropertyInfo prop = c.GetType().GetProperty("isFocused");
                                if (prop != null && prop.PropertyType == typeof(bool))
                                {
                                    object val = prop.GetValue(c, null);
                                    if (val is bool b && b)
                                    {
                                        return true;
                                    }
                                    // A readable but unfocused TMP field does not end the search;
                                    // other components on the chain are still checked.
                                    continue;
                                }
                            }
                            catch
                            {
                            }

                            // If the focus state cannot be read, the field is treated as focused,
                            // so the hotkey is ignored rather than taking a keystroke.
                            return true;
                        }

                        InputField f = c as InputField;
                        if (f != null && f.isFocused)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// ShowMessage and ShowResult both forward to the ledger, which decides how to display the
        /// content.
        /// </summary>
        public void ShowMessage(string title, string body)
        {
            if (this._ledger != null)
            {
                this._ledger.ShowMessage(title, body);
            }
        }

        public void ShowResult(ResolutionResult result)
        {
            if (this._ledger != null)
            {
                this._ledger.ShowResult(result);
            }
        }

        /// <summary>
        /// Throttled to one attempt every 0.25 s and abandoned 15 s after ShowLedger began the
        /// request. For example, a request at t=10 is retried at t=10.25, t=10.5 and so on, and the
        /// first attempt after t=25 clears the flag and logs instead.
        /// </summary>
        private void TryShowLedger()
        {
            if (!this._showPending)
            {
                return;
            }

            if (Time.unscaledTime < this._nextShowAttempt)
            {
                return;
            }

            this._nextShowAttempt = Time.unscaledTime + 0.25f;
            if (Time.unscaledTime - this._showPendingSince > 15f)
            {
                this._showPending = false;
                OppsMod.Log("[ledger] the phone page was not ready; open OPPS from the phone when it is.");
                return;
            }

            // Without a built page there is nothing to show yet, so the request stays pending
            // until the cutoff.
            if (this._panel == null)
            {
                return;
            }

            // Once the phone reports open, the pending request completes by opening the page.
            if (NativePhone.InstanceExists && NativePhone.Instance.IsOpen)
            {
                this._showPending = false;
                this.Open();
                return;
            }

            // A paused game or an open gameplay menu only delays the attempt; the request stays
            // pending.
            if (AnotherMenuOpen())
            {
                return;
            }

            try
            {
                if (GameplayMenu.InstanceExists && GameplayMenu.Instance.IsOpen)
                {
                    return;
                }
            }
            catch
            {
            }

            // The phone is opened through the gameplay menu when one exists, falling back to the
            // phone itself. The page opens on a later attempt, once the phone reports open.
            try
            {
                if (GameplayMenu.InstanceExists)
                {
                    GameplayMenu.Instance.Open();
                }
                else if (NativePhone.InstanceExists)
                {
                    NativePhone.Instance.SetIsOpen(true);
                }
            }
            catch (Exception ex)
            {
                // A failure here cancels the request, so it is not retried every quarter second
                // until the cutoff.
                this._showPending = false;
                Warn("could not open the phone for the ledger: " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps TickCore so that a failing tick is warned about only once per instance, not every
        /// time it runs.
        /// </summary>
        public void Tick()
        {
            try
            {
                this.TickCore();
            }
            catch (Exception ex)
            {
                if (!this._warnedTick)
                {
                    this._warnedTick = true;
                    Warn("phone tick failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Needs a built page and a phone instance; otherwise it does nothing. Another active app
        /// is asked to close first, so two apps are not active at once. If opening throws, the page
        /// is hidden so no half-open state remains.
        /// </summary>
        public void Open()
        {
            if (this._panel == null || !NativePhone.InstanceExists)
            {
                return;
            }

            OppsMod.Log("[phone] OPPS tapped; opening the ledger page.");
            this.RefreshSummary();

            try
            {
                if (NativePhone.ActiveApp != null && NativePhone.ActiveApp != this._panel)
                {
                    NativePhone.Instance.RequestCloseApp();
                }

                this.SetOpen(true);
                if (this._ledger != null)
                {
                    this._ledger.Refresh();
                }

                this.LogPageState("ledger page opened");
            }
            catch (Exception ex)
            {
                Warn("could not open the phone app: " + ex.Message);
                this.HidePage();
            }
        }

        /// <summary>
        /// Each probe has its own try block, so one failing interop read still leaves the other
        /// values in the log line.
        /// </summary>
        private void LogPageState(string where)
        {
            try
            {
                bool pageActive = false;
                bool phoneOpen = false;
                bool activeApp = false;
                try { pageActive = this._panel != null && this._panel.activeInHierarchy; } catch { }
                try { phoneOpen = NativePhone.InstanceExists && NativePhone.Instance.IsOpen; } catch { }
                try { activeApp = NativePhone.InstanceExists && NativePhone.ActiveApp == this._panel; } catch { }

                string canvas = "-";
                string pageRect = "-";
                try
                {
                    if (this._appsCanvas != null)
                    {
                        canvas = this._appsCanvas.name + " " + this._appsCanvas.GetComponent<RectTransform>().rect.size;
                    }

                    if (this._panel != null)
                    {
                        RectTransform pr = this._panel.GetComponent<RectTransform>();
                        pageRect = pr.rect.size + " at " + pr.position;
                    }
                }
                catch
                {
                }

                OppsMod.Log("[phone] " + where + ": pageActive=" + pageActive + " phoneOpen=" + phoneOpen
                    + " activeApp=" + activeApp + " canvas=" + canvas + " page=" + pageRect + "\n");
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("page state log failed: " + ex.Message);
            }
        }

        /// <summary>
        /// When the page is open but the phone is put away, only the page is hidden, leaving the
        /// home screen and phone orientation alone; otherwise SetOpen(false) brings the home screen
        /// back. A page that is not open is still hidden, in case it is active without being the
        /// phone's app.
        /// </summary>
        public void Close()
        {
            if (this.IsOpen)
            {
                if (NativePhone.InstanceExists && !NativePhone.Instance.IsOpen)
                {
                    this.HidePage();
                    return;
                }

                try
                {
                    this.SetOpen(false);
                }
                catch (Exception ex)
                {
                    Warn("could not close the phone app cleanly: " + ex.Message);
                    this.HidePage();
                }
                return;
            }

            this.HidePage();
        }

        /// <summary>
        /// Closes the page when the player clicks the phone's own button while the page is showing.
        /// The primary-click check runs before the raycast, so the ray is cast only on a click.
        /// </summary>
        public void TickPhysicalButton()
        {
            try
            {
                if (!this.IsOpen || !NativePhone.InstanceExists || !NativePhone.Instance.IsOpen)
                {
                    return;
                }

                if (!GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick))
                {
                    return;
                }

                if (!IsHoveringPhoneButton())
                {
                    return;
                }

                this.Close();
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("phone button tick failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Casts a ray from the overlay camera through the mouse position, up to 2 units, against
        /// the Overlay layer only, and accepts a hit on an object named exactly Button. A missing
        /// camera, a missing layer or an exception all return false.
        /// </summary>
        private static bool IsHoveringPhoneButton()
        {
            try
            {
                if (!GameplayMenu.InstanceExists)
                {
                    return false;
                }

                GameplayMenu gm = GameplayMenu.Instance;
                if (gm == null || gm.OverlayCamera == null)
                {
                    return false;
                }

                int overlayLayer = LayerMask.NameToLayer("Overlay");
                if (overlayLayer < 0)
                {
                    return false;
                }

                if (!Physics.Raycast(gm.OverlayCamera.ScreenPointToRay(UnityEngine.Input.mousePosition), out RaycastHit hit, 2f, 1 << overlayLayer))
                {
                    return false;
                }

                return hit.collider != null && hit.collider.gameObject.name == "Button";
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("phone button probe failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Closes the page by the full path when it is open, falling back to hiding it, then
        /// destroys the page and icon through Teardown.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                if (this.IsOpen)
                {
                    this.SetOpen(false);
                }
                else
                {
                    this.HidePage();
                }
            }
            catch
            {
                this.HidePage();
            }

            this.Teardown(true);
        }

        /// <summary>
        /// Starts from a clean slate via Teardown, then builds in order: find the apps canvas,
        /// remove any leftover page and icons, add a raycaster if none exists, create the page,
        /// create the icon. The page exists before the icon because the icon's click opens it. Any
        /// failed step tears everything down and clears the home screen, so a later attempt starts
        /// fresh.
        /// </summary>
        private void Initialize(HomeScreen home)
        {
            this.Teardown(true);
            this._homeScreen = home;
            try
            {
                Transform appsCanvas = FindAppsCanvas(home);
                if (appsCanvas == null)
                {
                    Warn("AppsCanvas was not found under the home screen.");
                    this._homeScreen = null;
                    return;
                }

                DestroyExisting(home, appsCanvas);
                EnsureRaycaster(appsCanvas);
                this.CreatePage(appsCanvas, home);
                this._started = true;
                // Records, by native pointer, which home screen this setup belongs to.
                this._startedHomePointer = ((Il2CppObjectBase)home).Pointer;
                if (!this.CreateIcon(home))
                {
                    this.Teardown(true);
                    this._homeScreen = null;
                    return;
                }

                this.Subscribe();
                OppsMod.Log("[phone] OPPS icon and app page registered under " + Describe(appsCanvas) + ".");
                // Clearing the retry time lets the next init check run at once.
                this._nextInitAttempt = 0f;
            }
            catch (Exception ex)
            {
                this.Teardown(true);
                this._homeScreen = null;
                Warn("phone app setup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the pause menu counts here; the callers check the other menus themselves.
        /// </summary>
        private static bool AnotherMenuOpen()
        {
            try
            {
                if (!PauseMenu.InstanceExists)
                {
                    return false;
                }

                PauseMenu pm = PauseMenu.Instance;
                return pm != null && pm.IsPaused;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The page stretches to fill the apps canvas with zero offsets and takes the canvas's
        /// layer, so the same camera draws it. Its opaque background is a raycast target, so clicks
        /// on the page do not pass through to the phone behind it.
        /// </summary>
        private void CreatePage(Transform appsCanvas, HomeScreen home)
        {
            this._appsCanvas = appsCanvas;
            this._panel = new GameObject(AppName);
            this._panel.layer = appsCanvas.gameObject.layer;
            RectTransform rt = this._panel.AddComponent<RectTransform>();
            rt.SetParent(appsCanvas, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;

            Image bg = this._panel.AddComponent<Image>();
            bg.sprite = GetSolidSprite();
            bg.color = Panel;
            bg.raycastTarget = true;

            Font font = ResolveFont(home, appsCanvas);
            if (font == null)
            {
                Warn("no font was found for the phone page; labels may not render.");
            }

            // The ledger builds its controls under the page with the same font, sprite and layer.
            // The page then starts hidden until SetOpen shows it.
            this._ledger.Build(this._panel.transform, font, GetSolidSprite(), appsCanvas.gameObject.layer);
            this._panel.SetActive(false);
        }

        /// <summary>
        /// Clones the game's own icon prefab so the icon matches the native ones, and puts it first
        /// in the container. The clone needs both a Button and a UISelectable; without either it is
        /// destroyed and false is returned, so Initialize tears down.
        /// </summary>
        private bool CreateIcon(HomeScreen home)
        {
            Transform icons = FindIconContainer(home);
            if (icons == null || home.appIconPrefab == null)
            {
                Warn("the native phone icon prefab or a usable AppIcons container was not ready.");
                return false;
            }

            this._iconContainer = icons;
            GameObject icon = UnityEngine.Object.Instantiate<GameObject>(home.appIconPrefab, icons);
            icon.name = IconName;
            icon.layer = icons.gameObject.layer;
            icon.SetActive(true);
            icon.transform.SetAsFirstSibling();

            NativeButton button = icon.GetComponent<NativeButton>();
            if (button == null)
            {
                button = icon.GetComponentInChildren<NativeButton>(true);
            }

            UISelectable selectable = icon.GetComponent<UISelectable>();
            if (selectable == null)
            {
                selectable = icon.GetComponentInChildren<UISelectable>(true);
            }

            if (button == null || selectable == null)
            {
                Warn("the native phone icon prefab has no Button or UISelectable.");
                UnityEngine.Object.Destroy(icon);
                return false;
            }

            // The prefab's notification badge is hidden; EnsureRegistered hides it again if it is
            // switched back on.
            Transform notif = icon.transform.Find("Notifications");
            if (notif != null)
            {
                notif.gameObject.SetActive(false);
            }

            // Named children are tried first, then the first matching component anywhere under the
            // icon, so a differently arranged prefab still gets its label and image set.
            Transform labelT = icon.transform.Find("Label");
            Text text = labelT != null ? labelT.GetComponent<Text>() : icon.GetComponentInChildren<Text>(true);
            if (text != null)
            {
                text.text = IconLabel;
            }

            Transform imageT = icon.transform.Find("Mask/Image");
            Image image = imageT != null ? imageT.GetComponent<Image>() : icon.GetComponentInChildren<Image>(true);
            if (image != null)
            {
                Sprite iconSprite = GetIconSprite();
                if (iconSprite != null)
                {
                    image.sprite = iconSprite;
                }
            }

            this._icon = icon;
            this._iconButton = button;
            this._iconSelectable = selectable;
            this._iconClick = this.Open;
            // Removing the prefab's existing listeners leaves Open as the icon's only click
            // action.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(this._iconClick);
            // Adding the icon to the home screen's icon list and panel selectables lets the native
            // home screen handle it like its own icons.
            if (home.appIcons != null)
            {
                home.appIcons.Add(button);
            }
            if (home.uiPanel != null)
            {
                home.uiPanel.AddSelectable(selectable);
            }

            return true;
        }

        /// <summary>
        /// Tries, in order, the home screen clock's font, any text under the home screen, any text
        /// under the apps canvas, then the built-in LegacyRuntime and Arial fonts. Each step is
        /// guarded, so a failure moves on to the next; null means every step failed.
        /// </summary>
        private static Font ResolveFont(HomeScreen home, Transform appsCanvas)
        {
            try
            {
                if (home != null && home.timeText != null && home.timeText.font != null)
                {
                    return home.timeText.font;
                }
            }
            catch
            {
            }

            try
            {
                Text fromHome = home != null ? home.GetComponentInChildren<Text>(true) : null;
                if (fromHome != null && fromHome.font != null)
                {
                    return fromHome.font;
                }
            }
            catch
            {
            }

            try
            {
                Text fromApps = appsCanvas != null ? appsCanvas.GetComponentInChildren<Text>(true) : null;
                if (fromApps != null && fromApps.font != null)
                {
                    return fromApps.font;
                }
            }
            catch
            {
            }

            try
            {
                Font legacyFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (legacyFont != null)
                {
                    return legacyFont;
                }
            }
            catch
            {
            }

            try
            {
                return Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            catch
            {
            }

            return null;
        }

        private static bool NativeReady(HomeScreen home)
        {
            return CoreReady(home);
        }

        /// <summary>
        /// Ready only when the home screen has an icon prefab, an icon container, an icon list and
        /// a UI panel, and an apps canvas can be found. Any exception reads as not ready.
        /// </summary>
        private static bool CoreReady(HomeScreen home)
        {
            try
            {
                return home != null && home.appIconPrefab != null && home.appIconContainer != null && home.appIcons != null && home.uiPanel != null && FindAppsCanvas(home) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a GraphicRaycaster to the apps canvas only when neither it nor a parent already has
        /// one and it carries a Canvas, so the page's controls can receive clicks. A canvas without
        /// a camera is given the overlay camera first.
        /// </summary>
        private static void EnsureRaycaster(Transform appsCanvas)
        {
            try
            {
                if (appsCanvas == null || appsCanvas.GetComponentInParent<GraphicRaycaster>() != null)
                {
                    return;
                }

                Canvas canvas = appsCanvas.GetComponent<Canvas>();
                if (canvas == null)
                {
                    return;
                }

                if (canvas.worldCamera == null && GameplayMenu.InstanceExists && GameplayMenu.Instance.OverlayCamera != null)
                {
                    canvas.worldCamera = GameplayMenu.Instance.OverlayCamera;
                }

                appsCanvas.gameObject.AddComponent<GraphicRaycaster>().ignoreReversedGraphics = false;
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("phone raycaster fallback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the ledger's tick and only logs at debug level on failure, so callers such as Open
        /// and Bind carry on.
        /// </summary>
        private void RefreshSummary()
        {
            try
            {
                if (this._ledger != null)
                {
                    this._ledger.Tick();
                }
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("phone summary failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs at most once per RetrySeconds and re-applies what the home screen may have undone.
        /// It reactivates the icon and moves it first, re-adds it to the icon list and selectables
        /// when missing, restores its badge, label and sprite, and resets its click listeners to
        /// Open alone. Each part is guarded separately, so one failure does not stop the rest.
        /// </summary>
        private void EnsureRegistered(HomeScreen home)
        {
            if (Time.unscaledTime < this._nextIconCheck)
            {
                return;
            }

            // The next check time is set before the work, so a pass that throws still waits a full
            // interval before the next one.
            this._nextIconCheck = Time.unscaledTime + RetrySeconds;

            try
            {
                if (this._icon != null && !this._icon.activeSelf)
                {
                    this._icon.SetActive(true);
                }

                if (this._icon != null)
                {
                    this._icon.transform.SetAsFirstSibling();
                }
            }
            catch
            {
            }

            try
            {
                if (this._iconButton != null && home.appIcons != null && !home.appIcons.Contains(this._iconButton))
                {
                    home.appIcons.Add(this._iconButton);
                }
            }
            catch
            {
            }

            try
            {
                if (this._iconSelectable != null && home.uiPanel != null && home.uiPanel.selectables != null
                    && !home.uiPanel.selectables.Contains(this._iconSelectable))
                {
                    home.uiPanel.AddSelectable(this._iconSelectable);
                }
            }
            catch
            {
            }

            try
            {
                if (this._icon != null && this._iconButton != null)
                {
                    Transform notif = this._icon.transform.Find("Notifications");
                    if (notif != null && notif.gameObject.activeSelf)
                    {
                        notif.gameObject.SetActive(false);
                    }

                    Transform labelT = this._icon.transform.Find("Label");
                    Text label = labelT != null ? labelT.GetComponent<Text>() : this._icon.GetComponentInChildren<Text>(true);
                    if (label != null && label.text != IconLabel)
                    {
                        label.text = IconLabel;
                    }

                    Transform imageT = this._icon.transform.Find("Mask/Image");
                    Image image = imageT != null ? imageT.GetComponent<Image>() : this._icon.GetComponentInChildren<Image>(true);
                    Sprite iconSprite = GetIconSprite();
                    if (image != null && iconSprite != null && image.sprite != iconSprite)
                    {
                        image.sprite = iconSprite;
                    }

                    // Listeners are replaced on every pass, which also removes any that were added
                    // to the button since the last pass.
                    this._iconButton.onClick.RemoveAllListeners();
                    this._iconButton.onClick.AddListener(this._iconClick);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes a page and icons with this app's names left from an earlier setup. Each icon's
        /// button and selectable are unregistered from the home screen before the icon is
        /// destroyed.
        /// </summary>
        private static void DestroyExisting(HomeScreen home, Transform appsCanvas)
        {
            Transform oldPage = appsCanvas.Find(AppName);
            if (oldPage != null)
            {
                try { UnityEngine.Object.Destroy(oldPage.gameObject); } catch { }
            }

            // Bounded at eight passes so the loop always ends; a failed Destroy stops it early.
            for (int i = 0; i < 8; i++)
            {
                Transform existingIcon = FindDescendant(home.transform, IconName);
                if (existingIcon == null)
                {
                    break;
                }

                try
                {
                    NativeButton button = existingIcon.GetComponent<NativeButton>();
                    UISelectable selectable = existingIcon.GetComponent<UISelectable>();
                    if (button != null && home.appIcons != null)
                    {
                        home.appIcons.Remove(button);
                    }
                    if (selectable != null && home.uiPanel != null)
                    {
                        home.uiPanel.RemoveSelectable(selectable, true);
                    }
                }
                catch
                {
                }

                try { existingIcon.SetParent(null, false); UnityEngine.Object.Destroy(existingIcon.gameObject); } catch { break; }
            }
        }

        /// <summary>
        /// Open and close mirror each other: apps canvas on or off, home screen off or on, phone
        /// horizontal with a 0.6 look offset or upright at 1, and the page set as or removed from
        /// the phone's active app. Each native object is taken from this page's own canvas or home
        /// screen first, and from the global instance second.
        /// </summary>
        private void SetOpen(bool open)
        {
            if (this._panel == null)
            {
                return;
            }

            if (open)
            {
                AppsCanvas appsCanvas = this.PageCanvas();
                if (appsCanvas != null)
                {
                    appsCanvas.SetIsOpen(true);
                }
                else if (this._appsCanvas != null)
                {
                    this._appsCanvas.gameObject.SetActive(true);
                }
                else if (AppsCanvas.InstanceExists)
                {
                    AppsCanvas.Instance.SetIsOpen(true);
                }

                if (this._homeScreen != null)
                {
                    this._homeScreen.SetIsOpen(false);
                }
                else if (HomeScreen.InstanceExists)
                {
                    HomeScreen.Instance.SetIsOpen(false);
                }

                if (NativePhone.InstanceExists)
                {
                    NativePhone.Instance.SetIsHorizontal(true);
                    NativePhone.Instance.SetLookOffsetMultiplier(0.6f);
                    // IsOpen compares against ActiveApp, so it must be set for the page to count
                    // as open.
                    NativePhone.ActiveApp = this._panel;
                    try { NativePhone.Instance.SetIsActiveGameplayScreen(true); } catch (Exception ex) { OppsMod.DebugLog("active screen flag failed: " + ex.Message); }
                }
                else
                {
                    Warn("Phone.Instance was not available when opening the ledger app.");
                }

                this._panel.SetActive(true);
                // As last sibling the page draws over other content in the apps canvas; forcing a
                // canvas update lays it out in this frame.
                this._panel.transform.SetAsLastSibling();
                Canvas.ForceUpdateCanvases();
            }
            else
            {
                AppsCanvas appsCanvas = this.PageCanvas();
                if (appsCanvas != null)
                {
                    appsCanvas.SetIsOpen(false);
                }
                else if (AppsCanvas.InstanceExists)
                {
                    AppsCanvas.Instance.SetIsOpen(false);
                }

                if (this._homeScreen != null)
                {
                    this._homeScreen.SetIsOpen(true);
                }
                else if (HomeScreen.InstanceExists)
                {
                    HomeScreen.Instance.SetIsOpen(true);
                }

                if (NativePhone.InstanceExists)
                {
                    NativePhone.Instance.SetIsHorizontal(false);
                    NativePhone.Instance.SetLookOffsetMultiplier(1f);
                }
                // ActiveApp is cleared only while it still points at this page, so another app
                // that has taken over is left alone.
                if (NativePhone.InstanceExists && NativePhone.ActiveApp == this._panel)
                {
                    NativePhone.ActiveApp = null;
                }

                try
                {
                    if (NativePhone.InstanceExists)
                    {
                        NativePhone.Instance.SetIsActiveGameplayScreen(false);
                    }
                }
                catch
                {
                }

                this._panel.SetActive(false);
                // The page-shown log flag resets with every close.
                this._loggedPageShown = false;
            }
        }

        /// <summary>
        /// Returns null when no canvas is stored, the canvas has no AppsCanvas component, or the
        /// lookup throws; SetOpen then falls back to the global instance.
        /// </summary>
        private AppsCanvas PageCanvas()
        {
            try
            {
                return this._appsCanvas != null ? this._appsCanvas.GetComponent<AppsCanvas>() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does less than SetOpen(false). It deactivates the page and, only if the phone listed the
        /// page as its active app, clears that app and the active-gameplay-screen flag. The home
        /// screen, apps canvas and orientation are left untouched.
        /// </summary>
        private void HidePage()
        {
            bool wasActive = false;
            try
            {
                wasActive = this._panel != null && NativePhone.InstanceExists && NativePhone.ActiveApp == this._panel;
            }
            catch
            {
            }

            if (this._panel != null)
            {
                this._panel.SetActive(false);
            }

            this._loggedPageShown = false;
            if (!wasActive)
            {
                return;
            }

            try
            {
                NativePhone.ActiveApp = null;
                NativePhone.Instance.SetIsActiveGameplayScreen(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shuts the whole phone, preferring the gameplay menu, and always resets the phone's
        /// orientation afterwards, even when closing threw.
        /// </summary>
        internal void ClosePhone()
        {
            try
            {
                if (GameplayMenu.InstanceExists)
                {
                    GameplayMenu.Instance.Close();
                }
                else if (NativePhone.InstanceExists)
                {
                    NativePhone.Instance.SetIsOpen(false);
                }
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("phone close failed: " + ex.Message);
            }

            ResetPhoneView();
        }

        /// <summary>
        /// Restores the upright orientation and a look offset of 1, undoing what SetOpen(true)
        /// changed.
        /// </summary>
        private static void ResetPhoneView()
        {
            try
            {
                if (!NativePhone.InstanceExists)
                {
                    return;
                }

                NativePhone.Instance.SetIsHorizontal(false);
                NativePhone.Instance.SetLookOffsetMultiplier(1f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called when the phone asks its apps to close. It is ignored unless the page is open or
        /// active. With the phone already shut, it only hides the page and resets the view;
        /// otherwise it runs the full close so the home screen comes back.
        /// </summary>
        private void HandleCloseApps()
        {
            try
            {
                if (this._panel == null)
                {
                    return;
                }

                if (!this.IsOpen && !this._panel.activeInHierarchy)
                {
                    return;
                }

                if (NativePhone.InstanceExists && !NativePhone.Instance.IsOpen)
                {
                    this.HidePage();
                    ResetPhoneView();
                }
                else if (this.IsOpen)
                {
                    this.SetOpen(false);
                }
                else
                {
                    this.HidePage();
                }
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("phone close handler failed: " + ex.Message);
            }
        }

        /// <summary>
        /// When the phone is put away, the page is hidden and the view reset, so the page does not
        /// stay the active app inside a closed phone.
        /// </summary>
        private void HandlePhoneClosed()
        {
            try
            {
                this.HidePage();
                ResetPhoneView();
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("phone closed handler failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes the exit input only while the page is the open app on an open phone, marking it
        /// used so this exit closes the page. An exit already marked used is left alone.
        /// </summary>
        private void HandleExit(ExitAction exit)
        {
            if (exit == null || exit.Used)
            {
                return;
            }

            if (!this.IsOpen)
            {
                return;
            }

            if (!NativePhone.InstanceExists || !NativePhone.Instance.IsOpen)
            {
                return;
            }

            exit.Used = true;
            this.Close();
        }

        /// <summary>
        /// Attaches to the phone's close events once per subscription, and registers the exit
        /// listener at most once until Unsubscribe resets the flags. Each hookup is tried on its
        /// own, so a failure only logs a warning. Without a phone instance nothing is attached.
        /// </summary>
        private void Subscribe()
        {
            if (!NativePhone.InstanceExists)
            {
                return;
            }

            if (!this._subscribed)
            {
                this._closeAppsHandler = this.HandleCloseApps;
                this._phoneClosedHandler = this.HandlePhoneClosed;
                try
                {
                    NativePhone.Instance.closeApps += (Il2CppSystem.Action)this._closeAppsHandler;
                }
                catch (Exception ex)
                {
                    Warn("could not listen for closeApps: " + ex.Message);
                }

                try
                {
                    NativePhone.Instance.onPhoneClosed += (Il2CppSystem.Action)this._phoneClosedHandler;
                }
                catch (Exception ex)
                {
                    Warn("could not listen for onPhoneClosed: " + ex.Message);
                }

                this._subscribed = true;
                this._phonePointer = ((Il2CppObjectBase)NativePhone.Instance).Pointer;
            }

            if (this._exitRegistered || this._exitAttempted)
            {
                return;
            }

            this._exitAttempted = true;
            try
            {
                // The managed handler is converted to the game's delegate type so the game's input
                // code can call it.
                this._exitDelegate = DelegateSupport.ConvertDelegate<GameInput.ExitDelegate>(
                    new Action<ExitAction>(this.HandleExit));
                GameInput.RegisterExitListener(this._exitDelegate, 1);
                this._exitRegistered = true;
            }
            catch (Exception ex)
            {
                Warn("could not register the phone app exit listener: " + ex.Message);
            }
        }

        /// <summary>
        /// Detaches from the phone only while a phone still exists, but clears the flags either
        /// way, so the next Subscribe attaches afresh.
        /// </summary>
        private void Unsubscribe()
        {
            if (this._subscribed && NativePhone.InstanceExists)
            {
                try { NativePhone.Instance.closeApps -= (Il2CppSystem.Action)this._closeAppsHandler; } catch { }
                try { NativePhone.Instance.onPhoneClosed -= (Il2CppSystem.Action)this._phoneClosedHandler; } catch { }
            }
            this._subscribed = false;

            if (this._exitRegistered)
            {
                try { GameInput.DeregisterExitListener(this._exitDelegate); } catch { }
            }
            this._exitRegistered = false;
            this._exitAttempted = false;
            this._exitDelegate = null;
            this._phonePointer = IntPtr.Zero;
        }

        /// <summary>
        /// Breadth-first search under the home screen for a child named AppIcons. The first visible
        /// one inside a scroll view is returned at once. Otherwise the first visible one outside a
        /// scroll view wins, then the first that is hidden but not faded, and last the home
        /// screen's own container if it is not faded. An AppIcons faded by a CanvasGroup is skipped
        /// together with everything under it, since it is never queued.
        /// </summary>
        private static Transform FindIconContainer(HomeScreen home)
        {
            if (home == null)
            {
                return null;
            }

            Transform visibleFallback = null;
            Transform hiddenFallback = null;
            Queue<Transform> queue = new Queue<Transform>();
            queue.Enqueue(home.transform);
            while (queue.Count > 0)
            {
                Transform t = queue.Dequeue();
                if (t == null)
                {
                    continue;
                }
                for (int i = 0; i < t.childCount; i++)
                {
                    Transform child = t.GetChild(i);
                    if (child == null)
                    {
                        continue;
                    }

                    if (string.Equals(child.name, "AppIcons", StringComparison.Ordinal))
                    {
                        if (IsAlphaHidden(child))
                        {
                            continue;
                        }

                        if (HasScrollAncestor(child))
                        {
                            if (IsVisible(child))
                            {
                                return child;
                            }
                            if (hiddenFallback == null)
                            {
                                hiddenFallback = child;
                            }
                        }
                        else if (IsVisible(child))
                        {
                            if (visibleFallback == null)
                            {
                                visibleFallback = child;
                            }
                        }
                        else if (hiddenFallback == null)
                        {
                            hiddenFallback = child;
                        }
                    }

                    queue.Enqueue(child);
                }
            }

            if (visibleFallback != null)
            {
                return visibleFallback;
            }

            if (hiddenFallback != null)
            {
                return hiddenFallback;
            }

            try
            {
                Transform native = home.appIconContainer;
                return native != null && !IsAlphaHidden(native) ? native : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Breadth-first, so the shallowest child with exactly this name wins. A null root or an
        /// empty name returns null.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            Queue<Transform> queue = new Queue<Transform>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                Transform current = queue.Dequeue();
                if (current == null)
                {
                    continue;
                }

                for (int i = 0; i < current.childCount; i++)
                {
                    Transform child = current.GetChild(i);
                    if (child == null)
                    {
                        continue;
                    }

                    if (string.Equals(child.name, name, StringComparison.Ordinal))
                    {
                        return child;
                    }

                    queue.Enqueue(child);
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the transform and up to seven parents. Being inactive, or sitting under a
        /// CanvasGroup with alpha at or below 0.01, makes it invisible, and so does an exception.
        /// Ancestors more than eight levels up are not checked.
        /// </summary>
        private static bool IsVisible(Transform transform)
        {
            Transform current = transform;
            for (int steps = 0; current != null && steps < 8; current = current.parent, steps++)
            {
                try
                {
                    if (!current.gameObject.activeInHierarchy)
                    {
                        return false;
                    }

                    CanvasGroup group = current.GetComponent<CanvasGroup>();
                    if (group != null && group.alpha <= 0.01f)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same eight-level walk but looks only for faded CanvasGroups; active state is
        /// ignored, and an exception counts as hidden.
        /// </summary>
        private static bool IsAlphaHidden(Transform transform)
        {
            Transform current = transform;
            for (int steps = 0; current != null && steps < 8; current = current.parent, steps++)
            {
                try
                {
                    CanvasGroup group = current.GetComponent<CanvasGroup>();
                    if (group != null && group.alpha <= 0.01f)
                    {
                        return true;
                    }
                }
                catch
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the transform or one of its seven nearest parents is named Viewport in any
        /// letter case, or carries a ScrollRect.
        /// </summary>
        private static bool HasScrollAncestor(Transform child)
        {
            Transform current = child;
            for (int steps = 0; current != null && steps < 8; current = current.parent, steps++)
            {
                if (string.Equals(current.name, "Viewport", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                try
                {
                    if (current.GetComponent<ScrollRect>() != null)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Tries, in order: a sibling of the home screen named AppsCanvas, the AppsCanvas
        /// singleton, a child of the home screen, a child of the home screen's canvas, and any
        /// AppsCanvas in the loaded scenes. Returns null when none is found.
        /// </summary>
        private static Transform FindAppsCanvas(HomeScreen home)
        {
            Transform parent = home != null ? home.transform.parent : null;
            Transform child = parent != null ? parent.Find("AppsCanvas") : null;
            if (child != null)
            {
                return child;
            }

            try
            {
                if (AppsCanvas.InstanceExists && AppsCanvas.Instance != null)
                {
                    return AppsCanvas.Instance.transform;
                }
            }
            catch
            {
            }

            if (home != null)
            {
                child = home.transform.Find("AppsCanvas");
                if (child != null)
                {
                    return child;
                }
            }

            try
            {
                if (home != null && home.canvas != null)
                {
                    child = home.canvas.transform.Find("AppsCanvas");
                    if (child != null)
                    {
                        return child;
                    }
                }
            }
            catch
            {
            }

            try
            {
                AppsCanvas loose = UnityEngine.Object.FindObjectOfType<AppsCanvas>();
                if (loose != null)
                {
                    return loose.transform;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// FindObjectOfType only sees active objects, so a second pass over all loaded objects
        /// finds inactive home screens. It keeps only those in a valid scene, which skips prefabs
        /// and other assets.
        /// </summary>
        private static HomeScreen FindHomeScreen()
        {
            try
            {
                HomeScreen active = UnityEngine.Object.FindObjectOfType<HomeScreen>();
                if (active != null)
                {
                    return active;
                }
            }
            catch
            {
            }

            try
            {
                HomeScreen[] screens = Resources.FindObjectsOfTypeAll<HomeScreen>();
                foreach (HomeScreen screen in screens)
                {
                    if (screen == null || screen.gameObject == null)
                    {
                        continue;
                    }

                    if (screen.gameObject.scene.IsValid())
                    {
                        return screen;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns "?" when the scene name cannot be read.
        /// </summary>
        private static string SafeSceneName()
        {
            try
            {
                return SceneManager.GetActiveScene().name ?? "?";
            }
            catch
            {
                return "?";
            }
        }

        private static string Describe(Transform transform)
        {
            if (transform == null)
            {
                return "<missing>";
            }

            try
            {
                return transform.name + " (scene " + SafeSceneName() + ")";
            }
            catch
            {
                return "<unreadable>";
            }
        }

        /// <summary>
        /// Runs Teardown without destroying the page or icon objects, and clears the first-start
        /// and ignored home markers.
        /// </summary>
        private void Detach()
        {
            this.Teardown(false);
            this._firstStartHandled = false;
            this._ignoredHomePointer = IntPtr.Zero;
        }

        /// <summary>
        /// Closes the page by the full path when the phone is open and the page was open or active;
        /// otherwise it only hides the page, and resets the view if it was open. It then drops the
        /// event hooks, removes the icon from the home screen's lists, optionally destroys the icon
        /// and page, clears every reference and any pending request, and calls Forget on the
        /// ledger.
        /// </summary>
        private void Teardown(bool destroyObjects)
        {
            if (this._panel != null)
            {
                bool wasOpen = this.IsOpen;
                bool wasActive = false;
                try { wasActive = NativePhone.InstanceExists && NativePhone.ActiveApp == this._panel; } catch { }
                if (NativePhone.InstanceExists && NativePhone.Instance.IsOpen && (wasOpen || wasActive))
                {
                    try { this.SetOpen(false); } catch { this.HidePage(); }
                }
                else
                {
                    this.HidePage();
                    if (wasOpen)
                    {
                        ResetPhoneView();
                    }
                }
            }

            this.Unsubscribe();
            HomeScreen home = this._homeScreen;
            if (home != null)
            {
                try
                {
                    if (this._iconButton != null)
                    {
                        home.appIcons.Remove(this._iconButton);
                    }
                }
                catch
                {
                }

                try
                {
                    if (this._iconSelectable != null)
                    {
                        home.uiPanel.RemoveSelectable(this._iconSelectable, true);
                    }
                }
                catch
                {
                }
            }

            // Unity destroys objects at the end of the frame, so the references below are cleared
            // either way.
            if (destroyObjects)
            {
                if (this._iconButton != null && this._iconClick != null)
                {
                    try { this._iconButton.onClick.RemoveListener(this._iconClick); } catch { }
                }

                if (this._icon != null)
                {
                    try { UnityEngine.Object.Destroy(this._icon); } catch { }
                }

                if (this._panel != null)
                {
                    try { UnityEngine.Object.Destroy(this._panel); } catch { }
                }
            }

            this._homeScreen = null;
            this._appsCanvas = null;
            this._iconContainer = null;
            this._panel = null;
            this._icon = null;
            this._iconButton = null;
            this._iconSelectable = null;
            this._iconClick = null;
            this._showPending = false;
            if (this._ledger != null)
            {
                this._ledger.Forget();
            }
        }

        /// <summary>
        /// A 1x1 white sprite, created once and cached, which an Image colour tints to any flat
        /// colour. HideAndDontSave keeps the texture and sprite out of the hierarchy and away from
        /// scene unloads. If creation throws, null is returned and a later call tries again.
        /// </summary>
        private static Sprite GetSolidSprite()
        {
            if (_solidSprite != null)
            {
                return _solidSprite;
            }

            try
            {
                Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                texture.SetPixel(0, 0, Color.white);
                texture.Apply(false, false);
                texture.hideFlags = HideFlags.HideAndDontSave;
                _solidSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
                _solidSprite.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("phone background art failed: " + ex.Message);
            }

            return _solidSprite;
        }

        /// <summary>
        /// Draws the 128x128 icon once into a pixel array and caches the sprite. On failure it
        /// returns null, and CreateIcon then keeps the prefab's image.
        /// </summary>
        private static Sprite GetIconSprite()
        {
            if (_iconSprite != null)
            {
                return _iconSprite;
            }

            try
            {
                const int size = 128;
                Color32[] pixels = new Color32[size * size];
                Color32 Graphite = new Color32(16, 18, 23, 255);
                Color32 Brass = new Color32(215, 169, 72, 255);
                Color32 Porcelain = new Color32(231, 226, 214, 255);
                Color32 Incident = new Color32(184, 41, 33, 255);

                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Draws a 5-pixel brass frame: a pixel is on the edge when x<5 or x>=123,
                        // and likewise for y. The rest of the icon is graphite.
                        bool edge = x < 5 || x >= size - 5 || y < 5 || y >= size - 5;
                        pixels[y * size + x] = edge ? Brass : Graphite;
                    }
                }

                for (int bar = 0; bar < 3; bar++)
                {
                    int left = 38 + bar * 20;
                    int bottom = 24;
                    int top = 104 - bar * 8;
                    for (int x = left; x < left + 7; x++)
                    {
                        for (int y = bottom; y < top; y++)
                        {
                            pixels[y * size + x] = bar == 0 ? Brass : Porcelain;
                        }
                    }
                }

                // Draws a diagonal stripe 7 pixels wide. At y=28 it spans x 92..98, and its start
                // moves left one pixel every three rows, reaching x 67..73 at y=103.
                for (int y = 28; y < 104; y++)
                {
                    int cx = 92 - (y - 28) / 3;
                    for (int dx = 0; dx < 7; dx++)
                    {
                        int x = cx + dx;
                        pixels[y * size + x] = Incident;
                    }
                }

                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                texture.SetPixels32(pixels);
                // Passing true as the second argument releases the CPU copy, so the pixels can no
                // longer be read or changed after this.
                texture.Apply(false, true);
                texture.hideFlags = HideFlags.HideAndDontSave;
                // At 100 pixels per unit, the 128-pixel sprite is 1.28 units across.
                _iconSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
                _iconSprite.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("phone icon art failed: " + ex.Message);
            }

            return _iconSprite;
        }

        /// <summary>
        /// Warnings go through the mod's logger with a [phone] prefix and are dropped when no mod
        /// instance exists.
        /// </summary>
        private static void Warn(string message)
        {
            if (OppsMod.Instance != null)
            {
                OppsMod.Instance.LoggerInstance.Warning("[phone] " + message);
            }
        }
    }
}
