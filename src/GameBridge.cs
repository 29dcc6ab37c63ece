/*
 * Wraps reads of the game's singletons (loading, time, money, lobby, save, player, customers, NPCs
 * and notifications) in static helpers that hand back a neutral default such as false, 0, null, an
 * empty string or an empty list when a singleton is missing or a read throws. This lets callers
 * that poll every frame, such as the lobby ledger sync, keep running during loading or scene
 * changes. Not every helper catches: CustomerDead and the NPC read in IdOf run outside any try
 * block.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Schedule1Opps;

internal static class GameBridge
{
    public static bool InGame()
    {
        try
        {
            var lm = LoadManager.Instance;
            return lm != null && lm.IsInGameScene;
        }
        catch { return false; }
    }

    public static int Day()
    {
        try
        {
            var tm = NetworkSingleton<TimeManager>.Instance;
            return tm == null ? 0 : tm.ElapsedDays;
        }
        catch { return 0; }
    }

    public static float Cash()
    {
        try
        {
            var mm = NetworkSingleton<MoneyManager>.Instance;
            return mm == null ? 0f : mm.cashBalance;
        }
        catch { return 0f; }
    }

    public static bool IsHost()
    {
        try
        {
            var lobby = Il2CppScheduleOne.Networking.Lobby.Instance;
            // Any failure to read the lobby also counts as host, so the local game stays
            // authoritative.
            if (lobby == null || !lobby.IsInLobby) return true; // solo play
            return lobby.IsHost;
        }
        catch { return true; }
    }

    public static long SaveCreatedTicks()
    {
        try
        {
            var lm = LoadManager.Instance;
            if (lm == null) return 0;
            var si = lm.ActiveSaveInfo;
            if (si == null) return 0;
            // Returns 0 when no save is active, so callers cannot tell that case from a real zero
            // tick count.
            return si.DateCreated.Ticks;
        }
        catch { return 0; }
    }

    public static string? SlotName()
    {
        try
        {
            var lm = LoadManager.Instance;
            if (lm != null)
            {
                var path = lm.LoadedGameFolderPath;
                if (!string.IsNullOrEmpty(path))
                {
                    // Trailing separators are trimmed before taking the last segment, so
                    // "Saves/Slot_2/" yields "Slot_2"; a path with no separator is returned whole.
                    // The save manager's name is used only when the folder path is missing or
                    // empty.
                    var trimmed = path.TrimEnd('/', '\\');
                    var sep = trimmed.LastIndexOfAny(new[] { '/', '\\' });
                    return sep >= 0 ? trimmed.Substring(sep + 1) : trimmed;
                }
            }
            var sm = SaveManager.Instance;
            if (sm != null && !string.IsNullOrEmpty(sm.SaveName)) return sm.SaveName;
        }
        catch { }
        return null;
    }

    public static string PlayerKey()
    {
        var key = KeyOf(Player.Local);
        // Falls back to "local" when there is no local player or neither a code nor a name could
        // be read.
        return string.IsNullOrEmpty(key) ? "local" : key;
    }

    internal static string KeyOf(Player? player)
    {
        if (player == null) return "";
        try
        {
            var code = player.PlayerCode;
            // The player code wins and is cut to 120 characters; otherwise the name is cut to 100
            // characters and given a "name:" prefix so name-based keys stay distinct in form. Any
            // exception yields "".
            if (!string.IsNullOrEmpty(code)) return code.Length > 120 ? code.Substring(0, 120) : code;
            var name = player.PlayerName;
            if (!string.IsNullOrEmpty(name)) return "name:" + (name.Length > 100 ? name.Substring(0, 100) : name);
        }
        catch { }
        return "";
    }

    public static List<Customer> Customers()
    {
        var result = new List<Customer>();
        try
        {
            // Copies the game's unlocked list into a managed list and skips null entries; if
            // reading throws partway, the entries already copied are still returned.
            var live = Customer.UnlockedCustomers;
            if (live == null) return result;
            for (int i = 0; i < live.Count; i++)
            {
                var customer = live[i];
                if (customer != null) result.Add(customer);
            }
        }
        catch { }
        return result;
    }

    public static string? IdOf(Customer customer)
    {
        if (customer == null) return null;
        var npc = customer.NPC;
        if (npc == null) return null;
        // Prefers the NPC's ID string and falls back to the GUID text when the ID is empty.
        // IdOfNpc applies the same rule.
        try { return string.IsNullOrEmpty(npc.ID) ? npc.GUID.ToString() : npc.ID; }
        catch { return null; }
    }

    public static string? IdOfNpc(Il2CppScheduleOne.NPCs.NPC? npc)
    {
        if (npc == null) return null;
        try { return string.IsNullOrEmpty(npc.ID) ? npc.GUID.ToString() : npc.ID; }
        catch { return null; }
    }

    public static bool CustomerDead(Customer customer)
    {
        // A null customer, NPC or health component counts as not dead.
        if (customer == null) return false;
        var npc = customer.NPC;
        if (npc == null) return false;
        var health = npc.Health;
        return health != null && health.IsDead;
    }

    public static void Notify(string title, string subtitle)
    {
        try
        {
            var nm = Il2CppScheduleOne.UI.NotificationsManager.Instance;
            if (nm == null) return;
            // Shows the notification for 5 seconds with no icon; a failure is logged, not thrown.
            nm.SendNotification(title, subtitle, null!, 5f, false);
        }
        catch (Exception ex)
        {
            OppsMod.Log("Notification failed: " + ex.Message);
        }
    }
}
