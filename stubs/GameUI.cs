// Stand-in for the game's (Il2Cpp-wrapped) UI, not the real game: menus and notifications
// (Il2CppScheduleOne.UI), the phone with its home screen and apps canvas (Il2CppScheduleOne.UI.Phone), the contract
// handover screen (Il2CppScheduleOne.UI.Handover) and the clipboard (Il2CppScheduleOne.UI.Management). Toasts are
// printed as "[toast] title | subtitle". Phone.Build (stand-in only) creates the phone's object hierarchy.
using System;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI
{
    /// <summary>The in-game menu that holds the phone: Open/Close take the phone out and put it away.</summary>
    public class GameplayMenu : Singleton<GameplayMenu>
    {
        public Camera OverlayCamera { get; private set; }
        public bool IsOpen => Phone.Phone.InstanceExists && Phone.Phone.Instance.IsOpen;

        protected override void Awake()
        {
            base.Awake();
            var cameraObject = new GameObject("OverlayCamera");
            cameraObject.transform.SetParent(transform, false);
            OverlayCamera = cameraObject.AddComponent<Camera>();
        }

        public void Open()
        {
            if (Phone.Phone.InstanceExists) Phone.Phone.Instance.SetIsOpen(true);
        }

        public void Close()
        {
            if (Phone.Phone.InstanceExists) Phone.Phone.Instance.SetIsOpen(false);
        }
    }

    public class MouseController : Singleton<MouseController>
    {
        /// <summary>Stand-in only: settable.</summary>
        public static bool IsMouseVisible { get; set; }
    }

    public class NotificationsManager : Singleton<NotificationsManager>
    {
        /// <summary>Shows a toast; here it is printed: "[toast] title | subtitle".</summary>
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
        {
            Console.WriteLine("[toast] " + title + " | " + subtitle);
        }
    }

    /// <summary>Stand-in only: IsPaused settable.</summary>
    public class PauseMenu : Singleton<PauseMenu>
    {
        public bool IsPaused { get; set; }
    }

    /// <summary>Stand-in only: IsOpen settable.</summary>
    public class StorageMenu : Singleton<StorageMenu>
    {
        public bool IsOpen { get; set; }
    }

    /// <summary>Stand-in only: IsOpen settable.</summary>
    public class TextInputScreen : Singleton<TextInputScreen>
    {
        public bool IsOpen { get; set; }
    }

    /// <summary>A navigable group of selectables.</summary>
    public class UIPanel : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<UISelectable> selectables { get; } =
            new Il2CppSystem.Collections.Generic.List<UISelectable>();

        public void AddSelectable(UISelectable selectable)
        {
            if (selectable != null && !selectables.Contains(selectable)) selectables.Add(selectable);
        }

        public void RemoveSelectable(UISelectable selectable, bool destroy = false)
        {
            selectables.Remove(selectable);
            if (destroy && selectable != null) UnityEngine.Object.Destroy(selectable);
        }
    }

    /// <summary>Marks a UI element as reachable by the game's UI navigation.</summary>
    public class UISelectable : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.UI.Management
{
    /// <summary>Stand-in only: IsOpen settable.</summary>
    public class ClipboardScreen : MonoBehaviour
    {
        public bool IsOpen { get; set; }
    }
}

namespace Il2CppScheduleOne.UI.Handover
{
    /// <summary>The handover screen for a contract. Stand-in only: CurrentCustomer/CurrentContract settable.</summary>
    public class HandoverScreenContractMode : MonoBehaviour
    {
        public Economy.Customer CurrentCustomer { get; set; }
        public Quests.Contract CurrentContract { get; set; }

        /// <summary>The player backs out: the screen closes and the customer hears the handover was cancelled.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Cancel()
        {
            var customer = CurrentCustomer;
            CurrentCustomer = null;
            CurrentContract = null;
            if (customer != null) customer.HandoverCancelled();
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    /// <summary>The canvas that app pages live under; shown while an app is open.</summary>
    public class AppsCanvas : PlayerSingleton<AppsCanvas>
    {
        public void SetIsOpen(bool open) => gameObject.SetActive(open);
    }

    /// <summary>
    /// The phone's home screen (app icons and the clock). Its Start runs on the first frame it is active, i.e. the
    /// first time the phone is taken out.
    /// </summary>
    public class HomeScreen : PlayerSingleton<HomeScreen>
    {
        private bool _started;

        public GameObject appIconPrefab { get; set; }
        public RectTransform appIconContainer { get; set; }
        public Il2CppSystem.Collections.Generic.List<Button> appIcons { get; } = new Il2CppSystem.Collections.Generic.List<Button>();
        public UIPanel uiPanel { get; set; }
        public Canvas canvas { get; set; }
        public Text timeText { get; set; }

        protected override void Awake()
        {
            base.Awake();
            StandIn.Frame += StartWhenActive;
        }

        public void SetIsOpen(bool open) => gameObject.SetActive(open);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            _started = true;
            foreach (var icon in appIcons) uiPanel?.AddSelectable(icon.GetComponent<UISelectable>());
        }

        private void StartWhenActive(float dt)
        {
            if (this == null || _started)
            {
                StandIn.Frame -= StartWhenActive;
                return;
            }
            if (isActiveAndEnabled) Start();
        }
    }

    /// <summary>
    /// The phone. SetIsOpen shows or hides it (raising onPhoneClosed on close, showing the home screen on open with
    /// no app active); RequestCloseApp raises closeApps;
    /// an exit press (Escape) closes the open app, else puts the phone away.
    /// </summary>
    public class Phone : PlayerSingleton<Phone>
    {
        public static GameObject ActiveApp { get; set; }

        public bool IsOpen { get; private set; }
        public bool isHorizontal { get; private set; }
        public float LookOffsetMultiplier { get; private set; } = 1f;
        public bool IsActiveGameplayScreen { get; private set; }
        public Il2CppSystem.Action closeApps { get; set; }
        public Il2CppSystem.Action onPhoneClosed { get; set; }

        protected override void Awake()
        {
            base.Awake();
            GameInput.RegisterExitListener(new GameInput.ExitDelegate(new Action<ExitAction>(OnExit)), 0);
        }

        public void SetIsOpen(bool open)
        {
            if (open == IsOpen) return;
            IsOpen = open;
            gameObject.SetActive(open);
            if (!open) onPhoneClosed?.Invoke();
            else if (ActiveApp == null)
            {
                // Taken out with no app active, the phone shows its home screen.
                if (AppsCanvas.InstanceExists) AppsCanvas.Instance.SetIsOpen(false);
                if (HomeScreen.InstanceExists) HomeScreen.Instance.SetIsOpen(true);
            }
        }

        public void RequestCloseApp() => closeApps?.Invoke();

        public void SetIsHorizontal(bool horizontal) => isHorizontal = horizontal;

        public void SetLookOffsetMultiplier(float multiplier) => LookOffsetMultiplier = multiplier;

        public void SetIsActiveGameplayScreen(bool active) => IsActiveGameplayScreen = active;

        private void OnExit(ExitAction exit)
        {
            if (this == null || exit.Used || !IsOpen) return;
            exit.Used = true;
            if (ActiveApp != null) RequestCloseApp();
            else SetIsOpen(false);
        }

        /// <summary>
        /// Stand-in only: builds the (closed) phone: "Phone" [Phone] with "HomeScreen" [Canvas, UIPanel, HomeScreen]
        /// holding "Time" and "AppIcons" (a native "Messages" icon cloned from the app icon prefab), and "AppsCanvas"
        /// [Canvas, AppsCanvas] holding the Messages app page. The prefab "AppIcon" has a Button, a UISelectable,
        /// "Mask/Image", "Label" and "Notifications".
        /// </summary>
        public static Phone Build()
        {
            var prefab = UiObject("AppIcon", null);
            prefab.MarkAsPrefab();
            prefab.AddComponent<Image>();
            prefab.AddComponent<Button>();
            prefab.AddComponent<UISelectable>();
            UiObject("Image", UiObject("Mask", prefab.transform).transform).AddComponent<Image>();
            UiObject("Label", prefab.transform).AddComponent<Text>();
            UiObject("Notifications", prefab.transform).AddComponent<Image>();

            var phone = new GameObject("Phone").AddComponent<Phone>();
            var homeObject = UiObject("HomeScreen", phone.transform);
            var canvas = homeObject.AddComponent<Canvas>();
            var panel = homeObject.AddComponent<UIPanel>();
            var home = homeObject.AddComponent<HomeScreen>();
            var time = UiObject("Time", homeObject.transform).AddComponent<Text>();
            time.text = "12:00";
            time.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            home.appIconPrefab = prefab;
            home.appIconContainer = (RectTransform)UiObject("AppIcons", homeObject.transform).transform;
            home.uiPanel = panel;
            home.canvas = canvas;
            home.timeText = time;

            // The phone's own button, under the screen on the overlay layer.
            var hardButton = new GameObject("Button");
            hardButton.transform.SetParent(phone.transform, false);
            hardButton.layer = LayerMask.NameToLayer("Overlay");
            hardButton.AddComponent<Collider>().ScreenArea = new Rect(930f, 40f, 60f, 60f);

            var appsObject = UiObject("AppsCanvas", phone.transform);
            appsObject.AddComponent<Canvas>();
            var apps = appsObject.AddComponent<AppsCanvas>();
            appsObject.SetActive(false);

            // The native Messages app: its icon opens its page; closeApps or putting the phone away closes it.
            var page = UiObject("MessagesApp", appsObject.transform);
            UiObject("Title", page.transform).AddComponent<Text>().text = "Messages";
            page.SetActive(false);
            var icon = UnityEngine.Object.Instantiate(prefab, home.appIconContainer);
            icon.name = "Messages";
            icon.transform.Find("Label").GetComponent<Text>().text = "Messages";
            var button = icon.GetComponent<Button>();
            home.appIcons.Add(button);
            button.onClick.AddListener(() =>
            {
                apps.SetIsOpen(true);
                home.SetIsOpen(false);
                page.SetActive(true);
                ActiveApp = page;
            });
            System.Action close = () =>
            {
                if (ActiveApp != page) return;
                page.SetActive(false);
                ActiveApp = null;
                apps.SetIsOpen(false);
                home.SetIsOpen(true);
            };
            phone.closeApps += close;
            phone.onPhoneClosed += close;

            phone.gameObject.SetActive(false);
            return phone;
        }

        private static GameObject UiObject(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }
    }
}
