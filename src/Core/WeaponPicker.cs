using System;
using System.Collections.Generic;

namespace Schedule1Opps.Core;

/// <summary>Chooses an opp's weapon. The same record at the same rank always gets the same one back.</summary>
public static class WeaponPicker
{
    /// <summary>
    /// Sorts the catalog by power and gives each rank (I to V) its slice of it, higher ranks at
    /// the stronger end; the record's id picks inside the slice.
    /// </summary>
    public static WeaponChoice? Choose(List<WeaponChoice> choices, string recordId, int rank)
    {
        if (choices == null || choices.Count == 0) return null;
        var sorted = new List<WeaponChoice>(choices);
        sorted.Sort((a, b) => a.Power != b.Power ? a.Power.CompareTo(b.Power) : string.CompareOrdinal(a.Id, b.Id));
        int tier = Math.Max(1, Math.Min(rank, 5)) - 1;
        int from = sorted.Count * tier / 5;
        int to = Math.Max(from + 1, sorted.Count * (tier + 1) / 5);
        ulong hash = DeterministicRng.SeedFrom(recordId ?? "");
        return sorted[from + (int)(hash % (ulong)(to - from))];
    }
}
