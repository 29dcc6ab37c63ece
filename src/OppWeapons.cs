/*
 * Runs on the host to give each live ranked customer a weapon from the game's item registry and
 * keep it equipped, checking once every 1.5 seconds of unscaled time. Tick walks the sensor's live
 * customers and hands each one to Maintain. Maintain reads the engine's record, makes sure the
 * weapon catalog exists, and then either confirms the current weapon, picks a new one through
 * WeaponPicker, or re-arms the recorded one. Arm reuses or creates an inventory instance, equips
 * it through Equip_Networked and links the avatar weapon into combat. Static state keyed by NPC
 * pointer tracks what is armed and when a retry is allowed, and failed weapon IDs are skipped
 * until Reset; PhoneHooks separately adds a Harmony postfix to the phone home screen's Start.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Core.Equipping.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Equipping.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Phone;
using Schedule1Opps.Core;

namespace Schedule1Opps;

/// <summary>
/// Physical arms for the living roster. Only the host chooses and equips weapons.
/// </summary>
internal static partial class OppWeapons
{
    /// <summary>
    /// Maps a catalog item ID to its ItemDefinition. Only BuildCatalog fills it, so an ID missing
    /// here is treated as a stale choice in Maintain.
    /// </summary>
    private static readonly Dictionary<string, ItemDefinition> Definitions = new();
    /// <summary>
    /// Keyed by the NPC's native pointer. Holds the weapon ID this code believes the NPC has
    /// equipped, plus the handler pointer from Arm. Forget removes the entry, as do failed arming
    /// and a weapon no longer found in the equipper list.
    /// </summary>
    private static readonly Dictionary<IntPtr, ArmedState> Armed = new();
    /// <summary>
    /// Unscaled time before which Maintain makes no arming attempt for that NPC: 10 seconds after a
    /// newly picked weapon fails, 0.5 seconds after re-arming the recorded weapon fails.
    /// </summary>
    private static readonly Dictionary<IntPtr, float> RetryAfter = new();
    /// <summary>
    /// Weapon IDs whose Arm call failed. Choose filters them out, and only Reset empties the set.
    /// </summary>
    private static readonly HashSet<string> FailedWeapons = new();

    private static List<WeaponChoice>? _choices;
    private static float _nextCatalogScan;
    private static float _nextLoadoutScan;
    /// <summary>
    /// -1 until a catalog is built. After that it holds the ItemsAddedAtRuntime count seen at build
    /// time, which EnsureCatalog compares against to detect newly added items.
    /// </summary>
    private static int _runtimeItemCount = -1;
    private static IntPtr _playerPointer;
    private static bool _warnedEmpty;

    private struct ArmedState
    {
        public string WeaponId;
        public IntPtr Handler;
    }

    /// <summary>
    /// Returns every cache, set and timer to its starting value, so the next Tick rebuilds the
    /// catalog and re-evaluates every NPC from scratch.
    /// </summary>
    internal static void Reset()
    {
        _choices = null;
        Definitions.Clear();
        Armed.Clear();
        RetryAfter.Clear();
        FailedWeapons.Clear();
        _nextCatalogScan = 0f;
        _nextLoadoutScan = 0f;
        _runtimeItemCount = -1;
        _playerPointer = IntPtr.Zero;
        _warnedEmpty = false;
    }

    /// <summary>
    /// Each customer runs in its own try block, so one failing NPC cannot abort the pass for the
    /// others.
    /// </summary>
    internal static void Tick(OppsEngine? engine, PlayerSensor? sensor, int day)
    {
        if (engine == null || sensor == null) return;
        if (OppsMod.Instance == null || !OppsMod.Instance.CarryWeaponsEnabled) return;
        // Clients receive held-item framework visibility; only the host chooses.
        if (!GameBridge.IsHost()) return;

        float now = UnityEngine.Time.unscaledTime;
        if (now < _nextLoadoutScan) return;
        // The next scan time is set before any work runs, so a pass that throws still waits the
        // full 1.5 seconds.
        _nextLoadoutScan = now + 1.5f;
        TrackScene();

        foreach (Customer? live in sensor.LiveCustomers)
        {
            try
            {
                if (live == null) continue;
                string id = GameBridge.IdOf(live);
                if (string.IsNullOrEmpty(id)) continue;
                Maintain(engine, id, live.NPC, day);
            }
            catch (Exception ex)
            {
                OppsMod.DebugLog("loadout pass failed for a customer: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Steps run in a fixed order. First, tracking is dropped for NPCs that may not carry or are
    /// inactive. Next, the method returns early when the recorded weapon is still equipped. Then
    /// the retry delay is honoured. Finally it either picks and arms a new weapon or re-arms the
    /// recorded one. Shared state changes only after Arm reports success.
    /// </summary>
    private static void Maintain(OppsEngine engine, string customerId, NPC? npc, int day)
    {
        if (engine == null || npc == null || string.IsNullOrEmpty(customerId)) return;

        try
        {
            CustomerRecord? record = engine.State.Find(customerId);
            // Customers with rank zero or below, or whom CanCarry rejects, lose their tracking
            // entries, so they are re-evaluated from scratch if they qualify later.
            if (record == null || record.Rank <= 0 || !CanCarry(record, npc))
            {
                Forget(npc);
                return;
            }
            if (!npc.IsActive)
            {
                // Inactive NPCs are forgotten and rearmed on a later pass.
                Forget(npc);
                return;
            }
            if (!EnsureCatalog()) return;

            // Example: a weapon recorded at WeaponRank 2 for a customer now at Rank 3 gives 2 < 3,
            // so the choice is invalid and a new pick follows, even if the picker returns the same
            // ID.
            string weaponId = record.WeaponId;
            // A weapon without a runtime definition, or one picked at a lower
            // rank, is a stale choice.
            bool invalid = string.IsNullOrEmpty(weaponId)
                || !Definitions.ContainsKey(weaponId)
                || record.WeaponRank < record.Rank;

            // Fast path: the recorded choice is valid and already tracked under the same ID. The
            // Armed entry is kept only while StillEquipped confirms the weapon; otherwise it is
            // dropped and the weapon is re-armed below.
            if (!invalid
                && Armed.TryGetValue(npc.Pointer, out ArmedState state)
                && state.WeaponId == weaponId)
            {
                if (StillEquipped(npc, state)) return;
                Armed.Remove(npc.Pointer);
            }

            // The retry gate comes after the fast path, so an NPC that is already armed is never
            // delayed, but it comes before any equip attempt.
            float retryAt;
            if (RetryAfter.TryGetValue(npc.Pointer, out retryAt) && UnityEngine.Time.unscaledTime < retryAt)
                return;

            if (invalid)
            {
                WeaponChoice? choice = Choose(record);
                if (choice == null) return;
                if (!Definitions.TryGetValue(choice.Id, out ItemDefinition? choiceDef) || choiceDef == null) return;

                // If the picker returns the ID already on the equipper list, nothing is
                // re-equipped. The Armed entry is refreshed, and the old handler pointer is kept
                // only when it was tracked under this same ID. AssignWeapon still runs so the
                // record gets the new choice and day.
                if (choice.Id == weaponId && StillEquipped(npc, weaponId))
                {
                    bool wasOwned = Armed.TryGetValue(npc.Pointer, out ArmedState ownedState) && ownedState.WeaponId == choice.Id;
                    Armed[npc.Pointer] = new ArmedState { WeaponId = choice.Id, Handler = wasOwned ? ownedState.Handler : IntPtr.Zero };
                    RetryAfter.Remove(npc.Pointer);
                    if (engine.AssignWeapon(record.Id, choice.Id, choice.Name, day))
                        OppsMod.Log("[weapons] " + record.Name + " is carrying a " + choice.Name
                            + " (rank " + record.Rank + ").");
                    return;
                }

                // The previous weapon is unequipped before the new one is armed. Its inventory
                // copy is removed only after arming succeeds, further down.
                if (!string.IsNullOrEmpty(weaponId) && weaponId != choice.Id
                    && Definitions.TryGetValue(weaponId, out ItemDefinition? oldDef) && oldDef != null)
                    UnequipWeapon(npc, oldDef);

                // On failure the choice is marked failed and this NPC waits 10 seconds. The record
                // still holds the old ID, so the next pass finds it invalid again and picks among
                // the remaining weapons.
                if (!Arm(npc, record, choiceDef, out IntPtr handlerPointer))
                {
                    MarkFailed(choice.Id);
                    RetryAfter[npc.Pointer] = UnityEngine.Time.unscaledTime + 10f;
                    return;
                }

                // The record is updated only after Arm succeeded. The stale inventory copy is
                // removed only when its ID differs from the new choice, so the instance just
                // equipped is never cleared.
                bool assigned = engine.AssignWeapon(record.Id, choice.Id, choice.Name, day);
                string stale = weaponId;
                Armed[npc.Pointer] = new ArmedState { WeaponId = choice.Id, Handler = handlerPointer };
                RetryAfter.Remove(npc.Pointer);
                if (!string.IsNullOrEmpty(stale) && stale != choice.Id)
                    RemoveWeapon(npc, stale);
                if (assigned)
                    OppsMod.Log("[weapons] " + record.Name + " is carrying a " + choice.Name
                        + " (rank " + record.Rank + ").");
                return;
            }

            // From here the recorded weapon is valid but not confirmed as equipped, so the same
            // definition is armed again.
            if (!Definitions.TryGetValue(weaponId, out ItemDefinition? currentDef) || currentDef == null) return;

            if (Arm(npc, record, currentDef, out IntPtr currentPointer))
            {
                Armed[npc.Pointer] = new ArmedState { WeaponId = weaponId, Handler = currentPointer };
                RetryAfter.Remove(npc.Pointer);
            }
            else
            {
                // Failure undoes everything: the ID is marked failed, tracking is dropped, the
                // weapon is unequipped and removed from inventory, and the record is cleared.
                // After 0.5 seconds the empty weaponId counts as invalid, so Choose picks a weapon
                // that has not failed.
                MarkFailed(weaponId);
                Armed.Remove(npc.Pointer);
                UnequipWeapon(npc, currentDef);
                RemoveWeapon(npc, weaponId);
                engine.ClearWeapon(record.Id);
                RetryAfter[npc.Pointer] = UnityEngine.Time.unscaledTime + 0.5f;
            }
        }
        catch (Exception ex)
        {
            OppsMod.DebugLog("weapon arming failed for " + customerId + ": " + ex.Message);
        }
    }

    /// <summary>
    /// A filtered copy is built only when something has failed. Example: with catalog A, B, C and B
    /// failed, the picker sees A and C. If that yields nothing, the ReferenceEquals check allows
    /// one more try on the full list, which happens only when filtering produced a separate list.
    /// </summary>
    private static WeaponChoice? Choose(CustomerRecord record)
    {
        List<WeaponChoice>? choices = _choices;
        if (FailedWeapons.Count > 0)
        {
            choices = new List<WeaponChoice>();
            for (int i = 0; i < _choices.Count; i++)
                if (!FailedWeapons.Contains(_choices[i].Id)) choices.Add(_choices[i]);
        }
        WeaponChoice? choice = choices.Count > 0
            ? WeaponPicker.Choose(choices, record.Id, record.Rank)
            : null;
        // Once every known-good weapon has failed, retry the full catalog
        // rather than leaving the opp permanently unarmed.
        if (choice == null && !ReferenceEquals(choices, _choices))
            choice = WeaponPicker.Choose(_choices, record.Id, record.Rank);
        return choice;
    }

    /// <summary>
    /// HashSet.Add returns false for an ID already present, so the message is logged once per
    /// weapon until Reset.
    /// </summary>
    private static void MarkFailed(string weaponId)
    {
        if (string.IsNullOrEmpty(weaponId) || !FailedWeapons.Add(weaponId)) return;
        OppsMod.Log("[weapons] " + weaponId + " could not be equipped; skipping it for now.");
    }

    /// <summary>
    /// Queued, collapsed and expired opps never carry. An NPC without inventory or health, or one
    /// that is dead or knocked out, is also excluded.
    /// </summary>
    private static bool CanCarry(CustomerRecord record, NPC npc)
    {
        if (record.Status == OppStatus.Queued
            || record.Status == OppStatus.Collapsed
            || record.Status == OppStatus.Expired) return false;
        if (npc.Inventory == null || npc.Health == null) return false;
        return !npc.Health.IsDead && !npc.Health.IsKnockedOut;
    }

    private static void Forget(NPC? npc)
    {
        if (npc == null) return;
        Armed.Remove(npc.Pointer);
        RetryAfter.Remove(npc.Pointer);
    }

    /// <summary>True once a non-empty catalog exists. The catalog is rebuilt
    /// when the number of runtime-added items changes.</summary>
    private static bool EnsureCatalog()
    {
        // runtimeCount stays -1 when ItemsAddedAtRuntime is null, and -1 is also the initial
        // _runtimeItemCount, so those values compare equal.
        int runtimeCount = -1;
        try
        {
            Registry registry = Singleton<Registry>.Instance;
            if (registry == null) return false;
            if (registry.ItemsAddedAtRuntime != null)
                runtimeCount = registry.ItemsAddedAtRuntime.Count;
        }
        catch { return false; }

        // Returns at once when a non-empty catalog exists and the runtime item count is unchanged.
        // Otherwise it rescans at most every 3 seconds. Example: the count moves from 40 to 42,
        // and the next allowed scan rebuilds the catalog; until then the old catalog keeps
        // serving.
        if (_choices != null && _choices.Count > 0 && runtimeCount == _runtimeItemCount) return true;
        if (UnityEngine.Time.unscaledTime < _nextCatalogScan) return _choices != null && _choices.Count > 0;
        _nextCatalogScan = UnityEngine.Time.unscaledTime + 3f;
        BuildCatalog(runtimeCount);
        return _choices != null && _choices.Count > 0;
    }

    /// <summary>
    /// Results are gathered in local collections and copied into shared state only at the end, so
    /// an exception during the scan leaves the previous catalog and Definitions untouched. For a
    /// duplicate ID, the first definition seen wins.
    /// </summary>
    private static void BuildCatalog(int runtimeCount)
    {
        var found = new List<WeaponChoice>();
        var foundDefinitions = new Dictionary<string, ItemDefinition>();
        int ranged = 0;
        int melee = 0;

        try
        {
            Registry registry = Singleton<Registry>.Instance;
            if (registry == null) return;
            Il2CppSystem.Collections.Generic.List<ItemDefinition> all = registry.GetAllItems();
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    ItemDefinition? def = all[i];
                    if (def == null || string.IsNullOrEmpty(def.ID) || foundDefinitions.ContainsKey(def.ID)) continue;

                    bool isRanged;
                    // An item whose classification throws is skipped instead of ending the whole
                    // scan.
                    try { if (!Classify(def, out isRanged)) continue; }
                    catch { continue; }

                    string name = def.Name;
                    if (string.IsNullOrEmpty(name)) name = def.ID;
                    var choice = new WeaponChoice
                    {
                        Id = def.ID,
                        Name = name,
                        Ranged = isRanged,
                        Power = PowerOf(def)
                    };
                    found.Add(choice);
                    foundDefinitions[choice.Id] = def;
                    if (isRanged) ranged++; else melee++;
                }
            }
        }
        catch (Exception ex)
        {
            OppsMod.Log("Weapon catalog scan failed: " + ex.Message);
            return;
        }

        // An empty result also replaces the catalog and records the count. EnsureCatalog then
        // returns false and rescans every 3 seconds.
        _choices = found;
        _runtimeItemCount = runtimeCount;
        Definitions.Clear();
        foreach (KeyValuePair<string, ItemDefinition> pair in foundDefinitions)
            Definitions[pair.Key] = pair.Value;

        if (found.Count == 0)
        {
            // The empty-catalog warning is logged only once until Reset.
            if (!_warnedEmpty)
            {
                _warnedEmpty = true;
                OppsMod.Log("[weapons] no equippable weapons found; opps will stay unarmed.");
            }
            return;
        }

        // The log lists at most the first six IDs.
        var sample = new StringBuilder();
        for (int i = 0; i < found.Count && i < 6; i++)
        {
            if (sample.Length > 0) sample.Append(", ");
            sample.Append(found[i].Id);
        }
        OppsMod.Log("[weapons] catalog: " + found.Count + " weapons (" + ranged + " ranged, "
            + melee + " melee); sample: " + sample);
    }

    /// <summary>
    /// Classify by the real equip handler when possible; the third-person
    /// prefab's avatar weapon is the fallback.
    /// </summary>
    private static bool Classify(ItemDefinition definition, out bool ranged)
    {
        // An item without EquippableData is never a weapon. The equip handler is checked for
        // ranged before melee. If neither matches, the third-person prefab, inactive children
        // included, decides the type.
        ranged = false;

        EquippableData? equippable = definition.EquippableData;
        if (equippable == null) return false;

        Equippable? handler = definition.Equippable;
        if (handler != null)
        {
            if (handler.TryCast<Equippable_RangedWeapon>() != null)
            {
                ranged = true;
                return true;
            }
            if (handler.TryCast<Equippable_MeleeWeapon>() != null) return true;
        }

        TPEquippedItem? prefab = equippable.ThirdPersonEquippedItemPrefab;
        if (prefab == null) return false;
        if (prefab.GetComponentInChildren<AvatarRangedWeapon>(true) != null)
        {
            ranged = true;
            return true;
        }
        return prefab.GetComponentInChildren<AvatarMeleeWeapon>(true) != null;
    }

    /// <summary>A soft ordering signal only.</summary>
    private static float PowerOf(ItemDefinition definition)
    {
        // Uses CombatUtility when positive, otherwise BasePurchasePrice divided by 100. For
        // example, a price of 250 gives 2.5. Items that are not storable, or that throw, score 0.
        try
        {
            var storable = definition.TryCast<StorableItemDefinition>();
            if (storable == null) return 0f;
            float value = storable.CombatUtility;
            if (value <= 0f) value = storable.BasePurchasePrice / 100f;
            return value;
        }
        catch { return 0f; }
    }

    /// <summary>
    /// The weapon instance already held in the NPC's inventory, if any.
    /// </summary>
    private static ItemInstance? FindWeapon(NPC npc, string weaponId)
    {
        // Returns the first slot whose item ID matches, or null when any part of the inventory
        // chain is missing.
        if (npc == null || npc.Inventory == null || npc.Inventory.ItemSlots == null) return null;
        Il2CppSystem.Collections.Generic.List<ItemSlot> slots = npc.Inventory.ItemSlots;
        for (int i = 0; i < slots.Count; i++)
        {
            ItemSlot? slot = slots[i];
            ItemInstance? instance = slot == null ? null : slot.ItemInstance;
            ItemDefinition? def = instance == null ? null : instance.Definition;
            if (def != null && def.ID == weaponId) return instance;
        }
        return null;
    }

    /// <summary>
    /// Clears every slot holding that ID, not just the first. Each clear has its own try block so
    /// one failure does not stop the rest.
    /// </summary>
    private static void RemoveWeapon(NPC npc, string weaponId)
    {
        if (npc == null || npc.Inventory == null || npc.Inventory.ItemSlots == null || string.IsNullOrEmpty(weaponId))
            return;

        Il2CppSystem.Collections.Generic.List<ItemSlot> slots = npc.Inventory.ItemSlots;
        for (int i = 0; i < slots.Count; i++)
        {
            ItemSlot? slot = slots[i];
            if (slot == null || slot.ItemInstance == null) continue;
            ItemDefinition? def = slot.ItemInstance.Definition;
            if (def != null && def.ID == weaponId)
            {
                try { slot.ClearStoredInstance(true); }
                catch (Exception ex) { OppsMod.DebugLog("old weapon clear failed: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Equip through NPC.Equip_Networked so every client sees the weapon. When
    /// no handler is returned, the equipper list is searched for one.
    /// </summary>
    private static bool Arm(NPC npc, CustomerRecord record, ItemDefinition definition, out IntPtr handlerPointer)
    {
        // An instance already in the inventory is reused, so repeated arming adds no copies. After
        // inserting a new one, the stored instance is looked up again so the equip call uses the
        // slot's object. If it is not found, the created instance is equipped anyway.
        handlerPointer = IntPtr.Zero;

        ItemInstance? item = FindWeapon(npc, definition.ID);
        if (item == null)
        {
            try { item = definition.GetDefaultInstance(1); }
            catch (Exception ex)
            {
                OppsMod.Log("Could not create " + definition.Name + " for " + record.Name + ": " + ex.Message);
                return false;
            }
            if (item == null) return false;

            // A full inventory may not accept the weapon. Carrying it without
            // storage is acceptable; equipping it is what is gameplay-critical.
            bool fits;
            // An exception from the fit check aborts arming. A plain "does not fit" result only
            // skips storage.
            try { fits = npc.Inventory.CanItemFit(item); }
            catch (Exception ex) { OppsMod.DebugLog("weapon fit check failed: " + ex.Message); return false; }
            if (!fits)
            {
                OppsMod.DebugLog(record.Name + " has no inventory space; equipping the "
                    + definition.Name + " without storing it.");
            }
            else
            {
                try { npc.Inventory.InsertItem(item, true); }
                catch (Exception ex)
                {
                    OppsMod.Log("Could not add " + definition.Name + " to " + record.Name + "'s inventory: " + ex.Message);
                }
                ItemInstance? stored = FindWeapon(npc, definition.ID);
                if (stored != null) item = stored;
            }
        }

        // The handler returned by Equip_Networked is preferred. When it returns null, the equipper
        // list is searched by EquippableData instead, and if nothing is found either, arming
        // fails.
        IEquippedItemHandler? handler = null;
        try { handler = npc.Equip_Networked(item); }
        catch (Exception ex)
        {
            OppsMod.Log("Could not equip " + record.Name + " with a " + definition.Name + ": " + ex.Message);
            return false;
        }

        if (handler != null)
        {
            handlerPointer = handler.Pointer;
        }
        else
        {
            EquippedItemHandler? found = FindEquippedHandler(npc, definition.EquippableData);
            if (found == null)
            {
                OppsMod.Log("Could not equip " + record.Name + " with a " + definition.Name
                    + ": no equip handler was produced.");
                return false;
            }
            handlerPointer = found.Pointer;
        }
        // Linking the weapon into combat is best effort. Arm reports success even if this step
        // does nothing.
        TrySetCombatWeapon(npc, definition);
        return true;
    }

    /// <summary>Equipper list presence is the reliable signal.</summary>
    private static bool StillEquipped(NPC npc, string weaponId)
    {
        // Returns true whenever it cannot tell: unknown definition, missing equipper or list, or
        // an exception. So uncertainty never triggers re-arming. Only an empty list or a missing
        // matching handler returns false.
        ItemDefinition? definition;
        if (!Definitions.TryGetValue(weaponId, out definition) || definition == null) return true;
        try
        {
            NetworkedEquipper? networked = npc._networkedEquipper;
            if (networked == null || networked._allEquippedItems == null) return true;
            if (networked._allEquippedItems.Count == 0) return false;
            return FindEquippedHandler(npc, definition.EquippableData) != null;
        }
        catch { return true; }
    }

    /// <summary>The handler in the NPC's equipper list whose equippable data
    /// matches the target.</summary>
    private static EquippedItemHandler? FindEquippedHandler(NPC npc, EquippableData? target)
    {
        // Matches by the native pointer of EquippableData, so the handler must refer to the same
        // data object, not merely an item with the same ID.
        if (target == null) return null;
        try
        {
            NetworkedEquipper? networked = npc._networkedEquipper;
            if (networked == null || networked._allEquippedItems == null) return null;
            Il2CppSystem.Collections.Generic.List<EquippedItemHandler> equipped = networked._allEquippedItems;
            for (int i = 0; i < equipped.Count; i++)
            {
                EquippedItemHandler? item = equipped[i];
                if (item == null || item.EquippableData == null) continue;
                if (item.EquippableData.Pointer == target.Pointer) return item;
            }
        }
        catch (Exception ex) { OppsMod.DebugLog("equipment verification failed: " + ex.Message); }
        return null;
    }

    /// <summary>
    /// Passes SetDefaultWeapon the first AvatarWeapon found on the third-person prefab, inactive
    /// children included. It stops quietly at any missing link.
    /// </summary>
    private static void TrySetCombatWeapon(NPC npc, ItemDefinition definition)
    {
        try
        {
            var behaviour = npc.Behaviour;
            if (behaviour == null) return;
            CombatBehaviour? combat = behaviour.CombatBehaviour;
            if (combat == null) return;
            EquippableData? data = definition.EquippableData;
            TPEquippedItem? prefab = data == null ? null : data.ThirdPersonEquippedItemPrefab;
            if (prefab == null) return;
            AvatarWeapon? weapon = prefab.GetComponentInChildren<AvatarWeapon>(true);
            if (weapon != null) combat.SetDefaultWeapon(weapon);
        }
        catch (Exception ex) { OppsMod.DebugLog("combat weapon link failed: " + ex.Message); }
    }
}

/// <summary>
/// Hooks the phone home screen's Start so the mod can attach to it.
/// </summary>
internal static class PhoneHooks
{
    /// <summary>
    /// Set by Install when it creates the patch. Stays null if no patch was created.
    /// </summary>
    private static HarmonyLib.Harmony? _harmony;

    /// <summary>
    /// Returns false without patching when either method cannot be resolved or an exception occurs,
    /// so the caller can tell whether the hook is active.
    /// </summary>
    internal static bool Install()
    {
        try
        {
            var startMethod = HarmonyLib.AccessTools.Method(typeof(HomeScreen), "Start");
            var postfix = HarmonyLib.AccessTools.Method(typeof(PhoneHooks), nameof(OnHomeScreenStart));
            if (startMethod == null || postfix == null) return false;
            _harmony = new HarmonyLib.Harmony("schedule1opps.phone");
            _harmony.Patch(startMethod, postfix: new HarmonyLib.HarmonyMethod(postfix));
            return true;
        }
        catch (Exception ex)
        {
            OppsMod.DebugLog("phone start hook failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Harmony supplies the patched HomeScreen through the parameter named __instance. Exceptions
    /// are caught here so they never reach the game's Start.
    /// </summary>
    private static void OnHomeScreenStart(HomeScreen __instance)
    {
        try
        {
            if (OppsMod.Instance != null) OppsMod.Instance.OnHomeScreenStarted(__instance);
        }
        catch (Exception ex) { OppsMod.Log("[phone] start postfix failed: " + ex.Message); }
    }
}
