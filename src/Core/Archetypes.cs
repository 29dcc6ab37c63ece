/*
 * Maps a customer profile to one of six personalities, then reads that personality's multipliers
 * from one row of a shared table. It also supplies the display names, blurbs and rank titles.
 * Derive tests profile fields in a fixed order, so the first threshold that is met decides the
 * personality. Every multiplier getter reads one column through Get, which returns 1 for any value
 * outside the six rows.
 */
using System;

namespace Schedule1Opps.Core;

/// <summary>
/// Six personalities derived from the game's standards, addiction, spend, order cadence and
/// history. Their sensitivities multiply the grudges the engine writes, and their decay and
/// tribute multipliers are applied as printed.
/// </summary>
public static class Archetypes
{
    // quality, price, quantity, neglect, decay, tribute, intimidation bonus
    private static readonly float[,] Table =
    {
        { 1.6f, 1.0f, 0.9f, 1.0f, 0.9f, 1.2f, -0.05f }, // Connoisseur
        { 0.7f, 0.9f, 1.5f, 1.4f, 1.2f, 0.8f, 0.10f },  // Fiend
        { 1.1f, 0.6f, 1.0f, 1.1f, 1.0f, 1.5f, -0.10f }, // HighRoller
        { 1.0f, 1.2f, 1.1f, 1.5f, 0.8f, 1.0f, 0.0f },   // Regular
        { 0.9f, 1.0f, 1.0f, 0.8f, 0.6f, 1.1f, -0.15f }, // OldHand
        { 1.0f, 1.0f, 1.0f, 1.0f, 1.3f, 0.9f, 0.05f },  // Drifter
    };

    /// <summary>
    /// The row is the enum's integer value, so rows are matched to personalities by position. A
    /// value below 0 or above 5 gives 1 for every column, the intimidation column included.
    /// </summary>
    private static float Get(Archetype a, int column)
    {
        int row = (int)a;
        return row >= 0 && row < 6 ? Table[row, column] : 1f;
    }

    public static float QualitySensitivity(Archetype a) { return Get(a, 0); }
    public static float PriceSensitivity(Archetype a) { return Get(a, 1); }
    public static float QuantitySensitivity(Archetype a) { return Get(a, 2); }
    public static float NeglectSensitivity(Archetype a) { return Get(a, 3); }
    public static float DecayMultiplier(Archetype a) { return Get(a, 4); }
    public static float TributeMultiplier(Archetype a) { return Get(a, 5); }
    /// <summary>Added to the threat chance against them: 0.05 is "+5 pts".</summary>
    public static float IntimidationBonus(Archetype a) { return Get(a, 6); }

    /// <summary>Picks the personality that the profile leans to most; nothing striking makes a Drifter.</summary>
    public static Archetype Derive(CustomerProfile p)
    {
        // The checks run in priority order, so a profile with standards 3 and addiction 0.9 is a
        // Connoisseur, not a Fiend. A profile that meets none of the thresholds falls through to
        // Drifter, and so does a null profile.
        if (p == null) return Archetype.Drifter;
        if (p.Standards >= 3) return Archetype.Connoisseur;
        if (p.Addiction >= 0.6f) return Archetype.Fiend;
        if (p.WeeklySpend >= 800f) return Archetype.HighRoller;
        if (p.OrdersPerWeek >= 4) return Archetype.Regular;
        if (p.CompletedDeliveries >= 20) return Archetype.OldHand;
        return Archetype.Drifter;
    }

    public static string Name(Archetype a)
    {
        switch (a)
        {
            case Archetype.Connoisseur: return "The Connoisseur";
            case Archetype.Fiend: return "The Fiend";
            case Archetype.HighRoller: return "The High Roller";
            case Archetype.Regular: return "The Regular";
            case Archetype.OldHand: return "The Old Hand";
            default: return "The Drifter";
        }
    }

    public static string Blurb(Archetype a)
    {
        switch (a)
        {
            case Archetype.Connoisseur: return "High standards. Cut product is an insult they do not forget.";
            case Archetype.Fiend: return "Needs it, and needs all of it. A short bag or a no-show hits hard.";
            case Archetype.HighRoller: return "Spends big and bills big. Price barely matters; respect does.";
            case Archetype.Regular: return "Orders like clockwork. Stand them up and they take it personally.";
            case Archetype.OldHand: return "Has seen it all. Slow to anger, slower to forget.";
            default: return "Comes and goes. Cools off fast, but scares easily too.";
        }
    }

    public static string VendettaBlurb(VendettaKind v)
    {
        switch (v)
        {
            case VendettaKind.Gossip: return "talks - a refusal becomes a rumour";
            case VendettaKind.Spite: return "spiteful - a refusal deepens the grudge";
            case VendettaKind.Interest: return "keeps score - a refusal raises the next bill";
            default: return "loud - a refusal brings heat";
        }
    }

    /// <summary>The lowest product quality a customer accepts for their standards (0-4).</summary>
    public static int RequiredQuality(int standards)
    {
        // Clamps to the 0-4 quality range: standards 6 needs quality 4, and standards -1 needs
        // quality 0.
        return Math.Max(0, Math.Min(4, standards));
    }

    /// <summary>
    /// Both title arrays are indexed by rank minus one, so rank 1 takes the first entry.
    /// </summary>
    private static readonly string[] Titles = { "Hothead", "Collector", "Enforcer", "Shot Caller", "Kingpin" };
    private static readonly string[] PoliceTitles = { "Beat Cop", "On the Take", "Bent", "Crooked", "Owns the Block" };

    /// <summary>
    /// Ranks above the array length stay on the last title, and rank 0 or below gives the plain
    /// title. Rank 2 gives "Collector", rank 9 gives "Kingpin" and rank -3 gives "Customer".
    /// </summary>
    public static string RankTitle(int rank) { return rank <= 0 ? "Customer" : Titles[Math.Min(rank, Titles.Length) - 1]; }

    public static string PoliceRankTitle(int rank) { return rank <= 0 ? "Officer" : PoliceTitles[Math.Min(rank, PoliceTitles.Length) - 1]; }

    /// <summary>
    /// One '|' per rank point, so rank 3 gives "|||"; a rank of zero or below gives an empty
    /// string.
    /// </summary>
    public static string RankPips(int rank) { return new string('|', Math.Max(0, rank)); }
}
