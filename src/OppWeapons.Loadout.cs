/*
 * The scene tracking and equip checks that Tick and Maintain rely on: TrackScene starts tracking
 * over when the local player changes, the ArmedState overload of StillEquipped confirms a tracked
 * weapon, and UnequipWeapon takes a weapon out of the NPC's hands before another is armed or after
 * re-arming failed.
 */
using System;
using Il2CppScheduleOne.Core.Equipping.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;

namespace Schedule1Opps;

internal static partial class OppWeapons
{
    /// <summary>
    /// A new local player means a new scene: the NPC pointers, handlers and catalog kept so far
    /// belong to the old one, so everything is reset before this pass goes on. No local player
    /// counts as a change too, so the next scene always starts clean.
    /// </summary>
    private static void TrackScene()
    {
        Player? local = Player.Local;
        IntPtr pointer = local == null ? IntPtr.Zero : local.Pointer;
        if (pointer == _playerPointer) return;
        Reset();
        _playerPointer = pointer;
    }

    /// <summary>
    /// The tracked handler still on the equipper list confirms the weapon at once. Otherwise, or
    /// when no handler was tracked, the weapon ID decides, with the same lean towards true when
    /// it cannot tell.
    /// </summary>
    private static bool StillEquipped(NPC npc, ArmedState state)
    {
        if (state.Handler != IntPtr.Zero)
        {
            try
            {
                NetworkedEquipper? networked = npc._networkedEquipper;
                Il2CppSystem.Collections.Generic.List<EquippedItemHandler>? equipped = networked == null ? null : networked._allEquippedItems;
                if (equipped != null)
                    for (int i = 0; i < equipped.Count; i++)
                        if (equipped[i] != null && equipped[i].Pointer == state.Handler) return true;
            }
            catch (Exception ex) { OppsMod.DebugLog("tracked handler check failed: " + ex.Message); }
        }
        return StillEquipped(npc, state.WeaponId);
    }

    /// <summary>
    /// Unequips through the networked call, so every client sees the weapon go. The handler is
    /// found by the definition's equippable data; when none is on the list there is nothing to
    /// do. The inventory copy is left alone, since RemoveWeapon handles that separately.
    /// </summary>
    private static void UnequipWeapon(NPC npc, ItemDefinition definition)
    {
        if (npc == null || definition == null) return;
        EquippedItemHandler? handler = FindEquippedHandler(npc, definition.EquippableData);
        if (handler == null) return;
        try { npc.Unequip_Networked(handler); }
        catch (Exception ex) { OppsMod.DebugLog("weapon unequip failed for " + definition.Name + ": " + ex.Message); }
    }
}
