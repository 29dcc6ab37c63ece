/*
 * Runs after each Customer.HandoverCancelled call and forwards the cancelling customer, with its
 * current contract, to the mod instance.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.Economy;

namespace Schedule1Opps;

[HarmonyPatch(typeof(Customer), nameof(Customer.HandoverCancelled))]
internal static class HandoverCancelledPatch
{
    private static void Postfix(Customer __instance)
    {
        // Does nothing when Instance is null, and logs any exception instead of letting it reach
        // the game's caller.
        try { OppsMod.Instance?.HandleHandoverCancelled(__instance, __instance.CurrentContract); }
        catch (Exception e) { OppsMod.Log("Cancelled handover observation failed: " + e); }
    }
}
