/*
 * Formats the rule text the game shows for scars and vendettas and computes two police odds.
 * ScarCatalog and the scar constants feed ScarEffect, and VendettaEffect reads the live
 * BalanceConfig, so the printed numbers follow the values in use. The police helpers only clamp
 * and combine their inputs and keep no state.
 */
using System;
using System.Globalization;

namespace Schedule1Opps.Core;

/// <summary>The scar and vendetta catalogs, the police chances and number formatting.</summary>
public static class Mechanics
{
    /// <summary>
    /// Each entry's Effect text is built by ScarEffect while the array initializes, so the wording
    /// lives in one place and the catalog shows the same sentence ScarEffect returns elsewhere.
    /// </summary>
    public static readonly ScarDefinition[] ScarCatalog =
    {
        new ScarDefinition { Kind = ScarKind.Betrayed, Effect = ScarEffect(ScarKind.Betrayed), Source = "robbed after you paid them off" },
        new ScarDefinition { Kind = ScarKind.Burned, Effect = ScarEffect(ScarKind.Burned), Source = "robbed after you cut them loose" },
        new ScarDefinition { Kind = ScarKind.Revenant, Effect = ScarEffect(ScarKind.Revenant), Source = "came back from the dead" },
        new ScarDefinition { Kind = ScarKind.Unafraid, Effect = ScarEffect(ScarKind.Unafraid), Source = "stood up to a threat" },
        new ScarDefinition { Kind = ScarKind.Bloodsworn, Effect = ScarEffect(ScarKind.Bloodsworn), Source = "their pact partner was turned or cut loose" },
    };

    /// <summary>
    /// Entries carry only a kind; their names and rule text come from VendettaName and
    /// VendettaEffect when needed.
    /// </summary>
    public static readonly VendettaDefinition[] VendettaCatalog =
    {
        new VendettaDefinition { Kind = VendettaKind.Gossip },
        new VendettaDefinition { Kind = VendettaKind.Spite },
        new VendettaDefinition { Kind = VendettaKind.Interest },
        new VendettaDefinition { Kind = VendettaKind.Loudmouth },
    };

    /// <summary>
    /// These scar factors are printed straight into ScarEffect's text, so changing one changes the
    /// rule text the player reads.
    /// </summary>
    public const float BetrayedTribute = 1.25f;
    public const float BetrayedGiftRelief = 0.5f;
    public const float RevenantDecay = 0.5f;
    public const float UnafraidThreat = 0.5f;
    public const int BloodswornRankFloor = 2;

    public static string ScarEffect(ScarKind kind)
    {
        switch (kind)
        {
            case ScarKind.Betrayed: return "Tribute " + Multiplier(BetrayedTribute) + ", gifts relieve " + Percent(BetrayedGiftRelief) + " as much.";
            case ScarKind.Burned: return "No truce, ever.";
            case ScarKind.Revenant: return "Grudges decay " + Multiplier(RevenantDecay) + " as fast.";
            case ScarKind.Unafraid: return "Threats work " + Multiplier(UnafraidThreat) + " as often.";
            // The default branch serves Bloodsworn and any other kind not listed above;
            // Text.Roman(2) supplies the rank numeral.
            default: return "Rank never drops below " + Text.Roman(BloodswornRankFloor) + ".";
        }
    }

    public static string VendettaName(VendettaKind kind)
    {
        switch (kind)
        {
            case VendettaKind.Gossip: return "Gossip";
            case VendettaKind.Spite: return "Spite";
            case VendettaKind.Interest: return "Interest";
            // Loudmouth falls to the default branch.
            default: return "Loudmouth";
        }
    }

    public static string VendettaEffect(VendettaKind kind, BalanceConfig b)
    {
        switch (kind)
        {
            // With RumorDamage 0.04 and IgnoredRumorFactor 1.5, this prints 0.04 per rank and 0.06
            // for an ignored deadline.
            case VendettaKind.Gossip: return "Refusing or ignoring them spreads a rumour to 1 customer plus 1 per two ranks, each losing " + b.RumorDamage.ToString("0.00", CultureInfo.InvariantCulture) + " relationship per rank (" + (b.RumorDamage * b.IgnoredRumorFactor).ToString("0.00", CultureInfo.InvariantCulture) + " for an ignored deadline).";
            case VendettaKind.Spite: return "Refusing or ignoring them adds " + Math.Round(b.SpiteSeverity) + " grudge points on top.";
            case VendettaKind.Interest: return "Refusing or ignoring them raises their next tribute by " + Percent(b.InterestRate) + ".";
            default: return "Refusing or ignoring them adds " + Math.Round(b.LoudmouthHeat) + " extra heat.";
        }
    }

    /// <summary>
    /// The chance a victim calls the police after a player kill or knockout: the base chance
    /// times the pressure (capped at 5), kills weighted 25% higher and knockouts 25% lower,
    /// capped at 95%. No pressure means no extra report.
    /// </summary>
    public static float PoliceReportChance(float baseChance, float pressure, bool lethal)
    {
        if (float.IsNaN(pressure) || pressure <= 0f || float.IsNaN(baseChance)) return 0f;
        // Worked example: base 0.2, pressure 3, a kill gives 0.2 × 3 × 1.25 = 0.75; pressure 8 is
        // capped at 5 and gives 1.25, which the next line cuts to 0.95. A negative base chance
        // counts as 0.
        float chance = Math.Max(0f, baseChance) * Math.Min(pressure, 5f) * (lethal ? 1.25f : 0.75f);
        return Math.Min(0.95f, chance);
    }

    /// <summary>The base chance raised by the officer's rank: each rank adds 10 points, capped at 100%.</summary>
    public static float BribeChance(float baseChance01, int rank)
    {
        // Worked example: base 0.3 at rank 4 gives 0.3 + 0.4 = 0.7; a negative rank adds nothing,
        // and the result is clamped into [0, 1].
        return Math.Max(0f, Math.Min(1f, baseChance01 + 0.1f * Math.Max(0, rank)));
    }

    public static string Percent(float fraction)
    {
        // The fraction is scaled and rounded to a whole number, so 0.456 prints as "46%".
        return Math.Round(fraction * 100f).ToString(CultureInfo.InvariantCulture) + "%";
    }

    public static string Multiplier(float value)
    {
        // Up to two decimals with trailing zeros dropped: 1.25 gives "x1.25", 1.5 gives "x1.5", 2
        // gives "x2".
        return "x" + value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
