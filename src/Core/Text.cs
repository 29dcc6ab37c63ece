/*
 * Formats money and Roman numerals, turns scar and grudge kinds into display names, and builds the
 * lines an opp says on a visit. The visit lines come from the DeterministicRng they are given, so
 * the order of calls decides which line each call gets. None of the visit methods reads its record
 * argument.
 */
using System;
using System.Globalization;

namespace Schedule1Opps.Core;

/// <summary>Money, numerals, names and the lines opps speak when they visit.</summary>
public static class Text
{
    public static string Money(float amount)
    {
        // Rounds to a whole number and groups with commas in the invariant culture, so 1234.6
        // gives "$1,235". Halves round to even, so 2.5 gives "$2", and a negative amount comes out
        // as "$-1,234".
        return "$" + Math.Round(amount).ToString("#,0", CultureInfo.InvariantCulture);
    }

    public static string Roman(int n)
    {
        // Zero and negative numbers give "0" instead of a numeral.
        if (n <= 0) return "0";
        string[] symbols = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string result = "";
        // Works greedily through values in descending order, subtractive pairs included: 1994
        // takes M, then CM, XC and IV, giving "MCMXCIV".
        for (int i = 0; i < values.Length; i++)
            while (n >= values[i]) { result += symbols[i]; n -= values[i]; }
        return result;
    }

    public static string ScarName(ScarKind kind)
    {
        switch (kind)
        {
            case ScarKind.Betrayed: return "Betrayed";
            case ScarKind.Burned: return "Burned";
            case ScarKind.Revenant: return "Revenant";
            case ScarKind.Unafraid: return "Unafraid";
            // Any kind not listed above reads as Bloodsworn.
            default: return "Bloodsworn";
        }
    }

    public static string GrudgeName(GrudgeKind kind)
    {
        switch (kind)
        {
            case GrudgeKind.Shorted: return "shorted bag";
            case GrudgeKind.BadProduct: return "cut product";
            case GrudgeKind.StoodUp: return "stood up";
            case GrudgeKind.Soured: return "soured on you";
            case GrudgeKind.Died: return "died on your watch";
            case GrudgeKind.Robbed: return "robbed at gunpoint";
            case GrudgeKind.Refused: return "told no";
            case GrudgeKind.KnockedOut: return "put down";
            case GrudgeKind.Killed: return "officer killed";
            case GrudgeKind.Bought: return "bought";
            // Any grudge kind not listed above reads as spite.
            default: return "spite";
        }
    }

    private static readonly string[] Openings =
    {
        "There you are. Don't walk off.",
        "Thought I'd find you out here.",
        "We need to talk. Now.",
        "You know why I'm here.",
    };

    /// <summary>
    /// Each {0} receives the tribute already formatted by Money.
    /// </summary>
    private static readonly string[] Demands =
    {
        "{0}. That's what you owe me.",
        "I want {0}, and I want it today.",
        "{0} and we forget about it. For now.",
    };

    public static string VisitOpening(CustomerRecord record, DeterministicRng rng)
    {
        return rng.Pick(Openings);
    }

    public static string VisitDemand(CustomerRecord record, float tribute, DeterministicRng rng)
    {
        return string.Format(CultureInfo.InvariantCulture, rng.Pick(Demands), Money(tribute));
    }

    /// <summary>A farewell chosen by how the demand was answered.</summary>
    public static string VisitFarewell(CustomerRecord record, ResolutionKind kind, DeterministicRng rng)
    {
        switch (kind)
        {
            // Settle and Threaten each make one Chance draw; Truce makes none, so the generator is
            // not used for it.
            case ResolutionKind.Settle: return rng.Chance(0.5f) ? "Pleasure doing business." : "See? That wasn't hard.";
            case ResolutionKind.Threaten: return rng.Chance(0.5f) ? "Fine. Fine. I'm going." : "This isn't over.";
            case ResolutionKind.Truce: return "Alright. We're square. For now.";
            default: return rng.Chance(0.5f) ? "You'll regret that." : "Remember this day.";
        }
    }
}
