using System;
using System.Collections.Generic;

namespace Schedule1Opps.Core;

/// <summary>
/// The engine's random source: xorshift64* over a 64-bit state. The state lives in the saved
/// ledger, so a reloaded ledger continues the same sequence.
/// </summary>
public sealed class DeterministicRng
{
    public ulong State { get; set; } = 0x9E3779B97F4A7C15UL;

    public DeterministicRng() { }

    public DeterministicRng(ulong seed) { State = seed == 0 ? 0x9E3779B97F4A7C15UL : seed; }

    /// <summary>FNV-1a of the text, so the same text always gives the same seed.</summary>
    public static ulong SeedFrom(string text)
    {
        ulong hash = 14695981039346656037UL;
        foreach (char c in text ?? "")
        {
            hash ^= c;
            hash *= 1099511628211UL;
        }
        return hash == 0 ? 1UL : hash;
    }

    public ulong NextULong()
    {
        ulong x = State;
        x ^= x >> 12;
        x ^= x << 25;
        x ^= x >> 27;
        State = x;
        return x * 2685821657736338717UL;
    }

    /// <summary>A fraction in [0, 1).</summary>
    public float Value() { return (float)((NextULong() >> 40) / (double)(1UL << 24)); }

    /// <summary>An integer in [min, max); min when the range is empty.</summary>
    public int Range(int min, int max) { return max <= min ? min : min + (int)(NextULong() % (ulong)(max - min)); }

    public bool Chance(float p) { return Value() < p; }

    public T Pick<T>(IList<T> items) { return items[Range(0, items.Count)]; }
}
