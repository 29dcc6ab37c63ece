// Stand-in for the game's (Il2Cpp-wrapped) characters, not the real game: NPCs and their parts
// (Il2CppScheduleOne.NPCs, .NPCs.Relation, .NPCs.Behaviour), police officers (Il2CppScheduleOne.Police) and players
// (Il2CppScheduleOne.PlayerScripts). NPCs walk in a flat open world each frame (StandIn.Frame); an arrest fills the
// player's arrest progress while the arresting officer is close. Members marked "stand-in only" build the world.
using System;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Core.Equipping.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    /// <summary>
    /// A non-player character. Awake adds its parts to the same GameObject: health, movement, dialogue, inventory,
    /// behaviour (with combat) and the networked equipper. Stand-in only: the setters and Spawn.
    /// </summary>
    public class NPC : MonoBehaviour
    {
        public string ID { get; set; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string FullName => (FirstName + " " + LastName).Trim();
        public Relation.NPCRelationData RelationData { get; set; } = new Relation.NPCRelationData();
        public NPCHealth Health { get; private set; }
        public NPCMovement Movement { get; private set; }
        public DialogueHandler DialogueHandler { get; private set; }
        public NPCInventory Inventory { get; private set; }
        public NPCBehaviour Behaviour { get; private set; }
        public NetworkedEquipper _networkedEquipper { get; private set; }
        public bool IsActive => gameObject.activeInHierarchy;
        public bool isInBuilding { get; set; }
        public bool IsInVehicle { get; set; }

        protected virtual void Awake()
        {
            Health = Part<NPCHealth>();
            Movement = Part<NPCMovement>();
            DialogueHandler = Part<DialogueHandler>();
            Inventory = Part<NPCInventory>();
            Behaviour = Part<NPCBehaviour>();
            _networkedEquipper = Part<NetworkedEquipper>();
        }

        protected T Part<T>() where T : Component, new() => GetComponent<T>() ?? gameObject.AddComponent<T>();

        /// <summary>Stand-in only: a new NPC of type T on its own GameObject at position.</summary>
        public static T Spawn<T>(string id, string firstName, string lastName, Vector3 position) where T : NPC, new()
        {
            var go = new GameObject((firstName + " " + lastName).Trim());
            go.transform.position = position;
            var npc = go.AddComponent<T>();
            npc.ID = id;
            npc.FirstName = firstName;
            npc.LastName = lastName;
            return npc;
        }

        /// <summary>Equips the item's equippable (an NPC holds one item at a time); null when it has none.</summary>
        public IEquippedItemHandler Equip_Networked(ItemInstance item)
        {
            var data = item?.Definition?.EquippableData;
            if (data == null) return null;
            var handler = new EquippedItemHandler(data, item);
            _networkedEquipper._allEquippedItems.Clear();
            _networkedEquipper._allEquippedItems.Add(handler);
            return handler;
        }

        /// <summary>Puts the held item away.</summary>
        public void Unequip_Networked(EquippedItemHandler handler) => _networkedEquipper._allEquippedItems.Remove(handler);
    }

    /// <summary>An NPC's life state.</summary>
    public class NPCHealth : MonoBehaviour
    {
        public NPC _npc => GetComponent<NPC>();
        public bool IsDead { get; private set; }
        public bool IsKnockedOut { get; private set; }
        public int _daysToRevive { get; set; } = 3;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die()
        {
            IsDead = true;
            IsKnockedOut = false;
            _npc?.Movement?.Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KnockOut()
        {
            if (IsDead) return;
            IsKnockedOut = true;
            _npc?.Movement?.Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Revive()
        {
            IsDead = false;
            IsKnockedOut = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyAttackedByPlayer(Player player)
        {
        }
    }

    /// <summary>Walks the NPC straight toward its destination at WalkSpeed each frame (a flat, open world).</summary>
    public class NPCMovement : MonoBehaviour
    {
        private bool _hasDestination;

        public float WalkSpeed { get; set; } = 1.4f;
        public Vector3 CurrentDestination { get; private set; }

        protected virtual void Awake() => StandIn.Frame += Walk;

        public void Warp(Vector3 position)
        {
            _hasDestination = false;
            transform.position = position;
        }

        public void SetDestination(Vector3 position)
        {
            CurrentDestination = position;
            _hasDestination = true;
        }

        public void Stop() => _hasDestination = false;

        public void FacePoint(Vector3 point, float lerpTime = 0.5f)
        {
            var direction = point - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(direction);
        }

        private void Walk(float dt)
        {
            if (this == null)
            {
                StandIn.Frame -= Walk;
                return;
            }
            var health = GetComponent<NPCHealth>();
            if (!_hasDestination || !gameObject.activeInHierarchy || (health != null && (health.IsDead || health.IsKnockedOut)))
                return;
            var offset = CurrentDestination - transform.position;
            float distance = offset.magnitude;
            float step = WalkSpeed * dt;
            if (distance <= step)
            {
                transform.position = CurrentDestination;
                _hasDestination = false;
                return;
            }
            FacePoint(CurrentDestination);
            transform.position = transform.position + offset * (step / distance);
        }
    }

    /// <summary>Shows a line above the NPC; here it is printed: "[say] Name: text".</summary>
    public class DialogueHandler : MonoBehaviour
    {
        public void ShowWorldspaceDialogue(string text, float duration)
        {
            Console.WriteLine("[say] " + (GetComponent<NPC>()?.FullName ?? name) + ": " + text);
        }
    }

    /// <summary>An NPC's pockets: five item slots and cash.</summary>
    public class NPCInventory : MonoBehaviour
    {
        private float _cash;

        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>(
            new[] { new ItemSlot(), new ItemSlot(), new ItemSlot(), new ItemSlot(), new ItemSlot() });

        public bool CanItemFit(ItemInstance item) => item != null && FreeSlot() != null;

        public void InsertItem(ItemInstance item, bool network = true) => FreeSlot()?.SetStoredItem(item);

        public float GetCashAmount() => _cash;

        /// <summary>Takes up to amount from the NPC's cash.</summary>
        public void RemoveCash(float amount) => _cash = Math.Max(0f, _cash - Math.Max(0f, amount));

        /// <summary>Stand-in only.</summary>
        public void AddCash(float amount) => _cash += Math.Max(0f, amount);

        private ItemSlot FreeSlot()
        {
            foreach (var slot in ItemSlots)
                if (slot.ItemInstance == null) return slot;
            return null;
        }
    }

    /// <summary>An NPC's behaviour stack; only the combat behaviour is modelled.</summary>
    public class NPCBehaviour : MonoBehaviour
    {
        public Combat.CombatBehaviour CombatBehaviour { get; private set; }

        protected virtual void Awake() =>
            CombatBehaviour = GetComponent<Combat.CombatBehaviour>() ?? gameObject.AddComponent<Combat.CombatBehaviour>();
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    /// <summary>Relationship with the player: RelationDelta from 0 to 5.</summary>
    public class NPCRelationData : Il2CppSystem.Object
    {
        public float RelationDelta { get; private set; } = 2f;
        public float NormalizedRelationDelta => RelationDelta / 5f;

        public void ChangeRelationship(float deltaChange, bool network = true) => SetRelationship(RelationDelta + deltaChange, network);

        public void SetRelationship(float newDelta, bool network = true) => RelationDelta = Math.Max(0f, Math.Min(5f, newDelta));
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>
    /// An officer searching the local player: after SearchSeconds the search concludes, clear unless the player carries
    /// contraband (stand-in Player.HasContraband); a search that finds something makes the officer arrest the player.
    /// </summary>
    public class BodySearchBehaviour : MonoBehaviour
    {
        private float _remaining = -1f;

        public PoliceOfficer officer => GetComponent<PoliceOfficer>();
        public float SearchSeconds { get; set; } = 3f;
        public bool IsSearching => _remaining >= 0f;

        protected virtual void Awake() => StandIn.Frame += Tick;

        /// <summary>Stand-in only (called by PoliceOfficer.BodySearchLocalPlayer).</summary>
        public void BeginSearch()
        {
            _remaining = SearchSeconds;
            Console.WriteLine("[search] " + officer?.FullName + " is searching you");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConcludeSearch(bool clear)
        {
            _remaining = -1f;
            Console.WriteLine("[search] " + officer?.FullName + (clear ? " found nothing" : " found contraband"));
            var crime = Player.Local?.CrimeData;
            if (clear || crime == null) return;
            crime.ArrestingOfficer = officer;
            crime.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.Arresting);
        }

        private void Tick(float dt)
        {
            if (this == null)
            {
                StandIn.Frame -= Tick;
                return;
            }
            if (!IsSearching) return;
            _remaining -= dt;
            if (_remaining < 0f) ConcludeSearch(Player.Local == null || !Player.Local.HasContraband);
        }
    }
}

namespace Il2CppScheduleOne.Police
{
    public class PoliceOfficer : NPC
    {
        public NPCs.Behaviour.BodySearchBehaviour BodySearchBehaviour { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            BodySearchBehaviour = Part<NPCs.Behaviour.BodySearchBehaviour>();
        }

        public void BodySearchLocalPlayer() => BodySearchBehaviour.BeginSearch();
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    /// <summary>
    /// A player. The first one spawned is Local. Stand-in only: Spawn, the setters, EquippedItem/AimTarget (what the
    /// player holds and aims at) and HasContraband (what a body search finds).
    /// </summary>
    public class Player : MonoBehaviour
    {
        private static Player _local;

        public static Player Local => _local;
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; } = new Il2CppSystem.Collections.Generic.List<Player>();

        public string PlayerCode { get; set; }
        public string PlayerName { get; set; }
        public bool IsArrested { get; set; }
        public bool IsSleeping { get; set; }
        public bool IsUnconscious { get; set; }
        public PlayerCrimeData CrimeData { get; private set; }
        public PlayerHealth Health { get; private set; }
        public ItemInstance EquippedItem { get; set; }
        public NPC AimTarget { get; set; }
        public bool HasContraband { get; set; }

        protected virtual void Awake()
        {
            CrimeData = GetComponent<PlayerCrimeData>() ?? gameObject.AddComponent<PlayerCrimeData>();
            Health = GetComponent<PlayerHealth>() ?? gameObject.AddComponent<PlayerHealth>();
            PlayerList.Add(this);
            if (_local == null) _local = this;
        }

        /// <summary>Stand-in only: a new player on its own GameObject.</summary>
        public static Player Spawn(string code, string playerName, Vector3 position)
        {
            var go = new GameObject("Player (" + playerName + ")");
            go.transform.position = position;
            var player = go.AddComponent<Player>();
            player.PlayerCode = code;
            player.PlayerName = playerName;
            return player;
        }

        /// <summary>The arrest lands: the player is arrested and the pursuit ends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Arrest_Server()
        {
            IsArrested = true;
            Console.WriteLine("[arrest] " + PlayerName + " was arrested");
            CrimeData.ClearCrimes();
            CrimeData.SetArrestProgress(0f);
            CrimeData.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
        }
    }

    public class PlayerHealth : MonoBehaviour
    {
        public float CurrentHealth { get; set; } = 100f;
    }

    /// <summary>
    /// Pursuit state. While the level is Arresting, the arresting officer (stand-in ArrestingOfficer, else the nearest
    /// active one) walks to the player; within ArrestRange the progress rises by dt / ArrestSeconds per frame and at 1
    /// Arrest_Server is called.
    /// </summary>
    public class PlayerCrimeData : MonoBehaviour
    {
        public enum EPursuitLevel
        {
            None = 0,
            Investigating = 1,
            Arresting = 2,
            NonLethal = 3,
            Lethal = 4,
        }

        public EPursuitLevel CurrentPursuitLevel { get; private set; }
        public float CurrentArrestProgress { get; private set; }
        public System.Collections.Generic.List<Crime> Crimes { get; } = new System.Collections.Generic.List<Crime>();
        /// <summary>Stand-in only: the officer making the arrest (null: the nearest active one).</summary>
        public PoliceOfficer ArrestingOfficer { get; set; }
        public float ArrestRange { get; set; } = 2f;
        public float ArrestSeconds { get; set; } = 3f;

        /// <summary>The closest officer that is active, alive and conscious, or null.</summary>
        public PoliceOfficer NearestActivePoliceOfficer
        {
            get
            {
                PoliceOfficer best = null;
                float bestDistance = float.MaxValue;
                foreach (var officer in FindObjectsOfType<PoliceOfficer>())
                {
                    if (officer.Health.IsDead || officer.Health.IsKnockedOut) continue;
                    float d = Vector3.Distance(officer.transform.position, transform.position);
                    if (d < bestDistance) { best = officer; bestDistance = d; }
                }
                return best;
            }
        }

        protected virtual void Awake() => StandIn.Frame += Tick;

        /// <summary>Stand-in only.</summary>
        public void AddCrime(Crime crime) => Crimes.Add(crime);

        public void ClearCrimes() => Crimes.Clear();

        public void SetArrestProgress(float progress) => CurrentArrestProgress = Math.Max(0f, Math.Min(1f, progress));

        public void SetPursuitLevel(EPursuitLevel level)
        {
            CurrentPursuitLevel = level;
            if (level == EPursuitLevel.None) ArrestingOfficer = null;
        }

        public void SetPursuitLevel_Server(EPursuitLevel level) => SetPursuitLevel(level);

        private void Tick(float dt)
        {
            if (this == null)
            {
                StandIn.Frame -= Tick;
                return;
            }
            var player = GetComponent<Player>();
            if (CurrentPursuitLevel != EPursuitLevel.Arresting || player == null || player.IsArrested) return;
            var officer = ArrestingOfficer != null ? ArrestingOfficer : NearestActivePoliceOfficer;
            if (officer == null || officer.Health.IsDead || officer.Health.IsKnockedOut) return;
            if (Vector3.Distance(officer.transform.position, transform.position) > ArrestRange)
            {
                officer.Movement.SetDestination(transform.position);
                return;
            }
            officer.Movement.Stop();
            SetArrestProgress(CurrentArrestProgress + dt / ArrestSeconds);
            if (CurrentArrestProgress >= 1f) player.Arrest_Server();
        }
    }
}
