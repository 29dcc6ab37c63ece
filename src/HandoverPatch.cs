using System;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Quests;
using Il2CppInterop.Runtime;
using Il2CppSystem.Collections.Generic;

namespace Schedule1Opps;

// Observes the game's own handover call:
//   Customer.ProcessHandover(Contract contract, List<ItemInstance> items,
//       bool handoverByPlayer, bool giftHandover)
[HarmonyPatch(typeof(Customer), nameof(Customer.ProcessHandover), new Type[]
{
    typeof(Contract), typeof(List<ItemInstance>), typeof(bool), typeof(bool),
})]
internal static class HandoverPatch
{
    // Exceptions are caught here so the handover itself is never interrupted.
    private static void Prefix(Customer __instance, Contract contract,
        List<ItemInstance> items, bool handoverByPlayer)
    {
        try
        {
            OppsMod.Instance?.HandleHandover(__instance, contract, items, handoverByPlayer, false);
        }
        catch (Exception ex)
        {
            OppsMod.Log("Handover observation failed: " + ex);
        }
    }
}

// Observes a cancelled contract-mode handover, reading the screen's current customer
// and contract before the cancel runs.
[HarmonyPatch(typeof(Il2CppScheduleOne.UI.Handover.HandoverScreenContractMode), nameof(Il2CppScheduleOne.UI.Handover.HandoverScreenContractMode.Cancel))]
internal static class HandoverContractCancelPatch
{
    private static void Prefix(Il2CppScheduleOne.UI.Handover.HandoverScreenContractMode __instance)
    {
        try
        {
            var mod = OppsMod.Instance;
            if (mod == null || __instance == null) return;
            var customer = __instance.CurrentCustomer;
            var contract = __instance.CurrentContract;
            if (customer != null && contract != null)
                mod.HandleHandoverCancelled(customer, contract);
        }
        catch (Exception ex)
        {
            OppsMod.Log("Cancelled handover observation failed: " + ex);
        }
    }
}
