// Stand-in for the game's (Il2Cpp-wrapped) core services, not the real game: singletons
// (Il2CppScheduleOne.DevUtilities), GameInput with exit listeners, the item Registry, save/load state
// (Il2CppScheduleOne.Persistence), TimeManager, MoneyManager, the Lobby and the police (Il2CppScheduleOne.Law).
// Small working bodies only; members the host uses to build the world are marked "stand-in only".
using System;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>Scene singleton: the most recently awoken instance (Unity-null once destroyed).</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;

        public static T Instance => _instance;

        public static bool InstanceExists => _instance != null;

        protected virtual void Awake() { _instance = (T)this; }
    }

    /// <summary>Networked scene singleton; same behaviour as Singleton&lt;T&gt; here.</summary>
    public class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        private static T _instance;

        public static T Instance => _instance;

        public static bool InstanceExists => _instance != null;

        protected virtual void Awake() { _instance = (T)this; }
    }

    /// <summary>Singleton owned by the local player (phone, home screen, apps canvas).</summary>
    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        private static T _instance;

        public static T Instance => _instance;

        public static bool InstanceExists => _instance != null;

        protected virtual void Awake() { _instance = (T)this; }
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>Passed to every exit listener of one exit press; a listener that handles it sets Used.</summary>
    public class ExitAction : Il2CppSystem.Object
    {
        public bool Used { get; set; }
    }

    /// <summary>Game input: buttons map to Unity keys; Escape raises the exit listeners (highest priority first).</summary>
    public static class GameInput
    {
        public enum ButtonCode
        {
            PrimaryClick,
            SecondaryClick,
        }

        public class ExitDelegate : Il2CppSystem.MulticastDelegate
        {
            public ExitDelegate(System.Delegate managed) : base(managed) { }

            public void Invoke(ExitAction exitAction) => ((System.Action<ExitAction>)ManagedDelegate)?.Invoke(exitAction);
        }

        private static readonly System.Collections.Generic.List<(ExitDelegate Listener, int Priority)> Listeners =
            new System.Collections.Generic.List<(ExitDelegate, int)>();
        private static bool _hooked;

        /// <summary>PrimaryClick is the left mouse button (KeyCode.Mouse0), SecondaryClick the right one.</summary>
        public static bool GetButtonDown(ButtonCode button) =>
            Input.GetKeyDown(button == ButtonCode.PrimaryClick ? KeyCode.Mouse0 : KeyCode.Mouse1);

        public static void RegisterExitListener(ExitDelegate listener, int priority = 0)
        {
            if (listener == null) return;
            if (!_hooked)
            {
                _hooked = true;
                StandIn.Frame += dt => { if (Input.GetKeyDown(KeyCode.Escape)) Exit(); };
            }
            int at = 0;
            while (at < Listeners.Count && Listeners[at].Priority >= priority) at++;
            Listeners.Insert(at, (listener, priority));
        }

        public static void DeregisterExitListener(ExitDelegate listener) =>
            Listeners.RemoveAll(l => ReferenceEquals(l.Listener, listener));

        /// <summary>Stand-in only: one exit press (what Escape does each frame it goes down); true if a listener used it.</summary>
        public static bool Exit()
        {
            var action = new ExitAction();
            foreach (var (listener, _) in Listeners.ToArray()) listener.Invoke(action);
            return action.Used;
        }
    }

    /// <summary>Every item definition in the game.</summary>
    public class Registry : DevUtilities.Singleton<Registry>
    {
        private readonly Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition> _all =
            new Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition>();

        /// <summary>Items added while a save is loaded (after the game's own items).</summary>
        public Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition> ItemsAddedAtRuntime { get; } =
            new Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition>();

        public Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition> GetAllItems() =>
            new Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition>(_all);

        /// <summary>The definition with this ID, or null.</summary>
        public ItemFramework.ItemDefinition GetItem(string id)
        {
            foreach (var item in _all)
                if (item.ID == id) return item;
            return null;
        }

        /// <summary>Stand-in only: registers a definition (also as added-at-runtime while a save is loaded).</summary>
        public void AddItem(ItemFramework.ItemDefinition item)
        {
            _all.Add(item);
            if (Persistence.LoadManager.InstanceExists && Persistence.LoadManager.Instance.IsInGameScene)
                ItemsAddedAtRuntime.Add(item);
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>Which save is loaded. Stand-in only: the setters (the host "loads" a save by setting them).</summary>
    public class LoadManager : DevUtilities.Singleton<LoadManager>
    {
        public bool IsInGameScene { get; set; }
        public SaveInfo ActiveSaveInfo { get; set; }
        public string LoadedGameFolderPath { get; set; }
    }

    public class SaveInfo : Il2CppSystem.Object
    {
        public DateTime DateCreated { get; set; }
    }

    public class SaveManager : DevUtilities.Singleton<SaveManager>
    {
        /// <summary>Stand-in only: settable.</summary>
        public string SaveName { get; set; }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : DevUtilities.NetworkSingleton<TimeManager>
    {
        /// <summary>Stand-in only: settable.</summary>
        public int ElapsedDays { get; set; }
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : DevUtilities.NetworkSingleton<MoneyManager>
    {
        /// <summary>Cash on hand; never below zero.</summary>
        public float cashBalance { get; private set; }

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) =>
            cashBalance = Math.Max(0f, cashBalance + change);
    }
}

namespace Il2CppScheduleOne.Networking
{
    /// <summary>The lobby transport. OnLobbyMessage is raised for each lobby chat message received.</summary>
    public class ILobbyService : Il2CppSystem.Object
    {
        public Il2CppSystem.Action<string> OnLobbyMessage { get; set; }

        /// <summary>Stand-in only: a lobby message arrives.</summary>
        public void Receive(string message) => OnLobbyMessage?.Invoke(message);
    }

    /// <summary>
    /// The game's lobby. Not in a lobby by default (solo play). Stand-in only: the setters, and MessageSent, raised with
    /// every SendLobbyMessage, for a transport to carry it to the other members.
    /// </summary>
    public class Lobby : DevUtilities.Singleton<Lobby>
    {
        public bool IsInLobby { get; set; }
        public bool IsHost { get; set; }
        public int PlayerCount { get; set; } = 1;
        public ulong LobbyID { get; set; }
        public ILobbyService _lobbyService { get; set; } = new ILobbyService();

        public event System.Action<string> MessageSent;

        public void SendLobbyMessage(string message)
        {
            if (IsInLobby) MessageSent?.Invoke(message);
        }
    }
}

namespace Il2CppScheduleOne.Law
{
    public class Crime : Il2CppSystem.Object
    {
    }

    public class Assault : Crime
    {
    }

    public class DeadlyAssault : Crime
    {
    }

    /// <summary>Police dispatch.</summary>
    public class LawManager : DevUtilities.Singleton<LawManager>
    {
        /// <summary>Prints the call, records the crime and starts a pursuit (Investigating) if none is running.</summary>
        public void PoliceCalled(Player calledOn, Crime crime)
        {
            if (calledOn == null || crime == null) return;
            Console.WriteLine("[police] called on " + calledOn.PlayerName + " for " + crime.GetType().Name);
            var data = calledOn.CrimeData;
            if (data == null) return;
            data.AddCrime(crime);
            if (data.CurrentPursuitLevel == PlayerCrimeData.EPursuitLevel.None)
                data.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.Investigating);
        }
    }
}
