using System;

namespace Schedule1Opps.Core;

/// <summary>The engine's tuning. Every number the RULES tab prints comes from here or from Archetypes and Mechanics.</summary>
public sealed class BalanceConfig
{
    /// <summary>Scales grudge severity and tribute demands. 0.5 = forgiving, 2 = brutal.</summary>
    public float DifficultyScale { get; set; } = 1f;
    public int MaxActiveOpps { get; set; } = 4;
    public float DemandRelationshipCeiling { get; set; } = 0.45f;
    /// <summary>GrudgeScore (0-100) at which a customer becomes an opp.</summary>
    public float OppThreshold { get; set; } = 60f;
    public int MaxRank { get; set; } = 5;
    public int MaxScars { get; set; } = 3;
    public float TributeNotorietyFactor { get; set; } = 2f;
    /// <summary>Share of a customer's weekly spend added to their tribute.</summary>
    public float TributeSpendShare { get; set; } = 0.25f;
    public int PactCheckEveryDays { get; set; } = 7;
    public float PactChance { get; set; } = 0.35f;
    public float PactTributeMultiplier { get; set; } = 1.5f;
    public float BribeBaseAmount { get; set; } = 150f;
    public float RobberyBaseSeverity { get; set; } = 25f;
    public float RobberyShareSeverity { get; set; } = 20f;
    /// <summary>Grudge points lost per day before personality and scars.</summary>
    public float GrudgeDecayPerDay { get; set; } = 1.5f;
    /// <summary>Grudge points a clean deal takes off.</summary>
    public float CleanDealRelief { get; set; } = 10f;
    /// <summary>Days a demand stays on the table after the day it opens.</summary>
    public int DemandDeadlineDays { get; set; } = 2;
    public float ThreatBaseChance { get; set; } = 0.45f;
    public float RumorDamage { get; set; } = 0.04f;
    /// <summary>How much harder a rumour spread over an ignored deadline hits.</summary>
    public float IgnoredRumorFactor { get; set; } = 1.5f;
    public float SpiteSeverity { get; set; } = 10f;
    public float InterestRate { get; set; } = 0.25f;
    public float LoudmouthHeat { get; set; } = 4f;

    private static readonly float[] Tributes = { 120f, 200f, 300f, 450f, 650f };
    private static readonly int[] Intervals = { 7, 6, 5, 4, 3 };

    /// <summary>Base tribute at a rank, before spend, heat, personality, pacts and scars.</summary>
    public float TributeBase(int rank)
    {
        int i = Math.Max(1, Math.Min(rank, Tributes.Length)) - 1;
        return Tributes[i] + Math.Max(0, rank - Tributes.Length) * 200f;
    }

    /// <summary>Days between moves at a rank, before heat shortens it.</summary>
    public int MoveInterval(int rank)
    {
        return Intervals[Math.Max(1, Math.Min(rank, Intervals.Length)) - 1];
    }

    public BalanceConfig Sanitize()
    {
        if (float.IsNaN(DifficultyScale) || DifficultyScale <= 0f) DifficultyScale = 1f;
        DifficultyScale = Math.Min(DifficultyScale, 5f);
        MaxActiveOpps = Math.Max(1, MaxActiveOpps);
        DemandRelationshipCeiling = float.IsNaN(DemandRelationshipCeiling) ? 0.45f : Math.Max(0f, Math.Min(1f, DemandRelationshipCeiling));
        OppThreshold = Math.Max(1f, Math.Min(100f, OppThreshold));
        MaxRank = Math.Max(1, MaxRank);
        MaxScars = Math.Max(0, MaxScars);
        PactCheckEveryDays = Math.Max(1, PactCheckEveryDays);
        PactChance = Math.Max(0f, Math.Min(1f, PactChance));
        DemandDeadlineDays = Math.Max(0, DemandDeadlineDays);
        return this;
    }
}
