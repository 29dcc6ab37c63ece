using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Schedule1Opps.Core;

/// <summary>The ledger's JSON form, for the ledger file and the co-op snapshot.</summary>
public static class SaveCodec
{
    private static JsonSerializerOptions Options(bool indented)
    {
        var options = new JsonSerializerOptions { WriteIndented = indented };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>indented writes the human-readable form used for the ledger file.</summary>
    public static string Encode(GameState state, bool indented)
    {
        return JsonSerializer.Serialize(state, Options(indented));
    }

    /// <summary>
    /// Never null: text that is not JSON gives an empty state plus a warning saying so, and
    /// missing lists come back empty.
    /// </summary>
    public static GameState Decode(string json, out List<string> warnings)
    {
        warnings = new List<string>();
        GameState? state = null;
        try { state = JsonSerializer.Deserialize<GameState>(json ?? "", Options(false)); }
        catch (Exception ex) when (ex is JsonException || ex is NotSupportedException || ex is InvalidOperationException)
        {
            warnings.Add("The ledger is not valid JSON: " + ex.Message);
        }
        if (state == null)
        {
            if (warnings.Count == 0) warnings.Add("The ledger is not valid JSON: it is empty.");
            state = new GameState();
        }
        if (state.Records == null) state.Records = new List<CustomerRecord>();
        if (state.Log == null) state.Log = new List<LogEntry>();
        if (state.Stats == null) state.Stats = new Stats();
        if (state.Rng == null) state.Rng = new DeterministicRng();
        int dropped = state.Records.RemoveAll(r => r == null || string.IsNullOrEmpty(r.Id));
        if (dropped > 0) warnings.Add("Dropped " + dropped + " ledger record(s) without an id.");
        foreach (CustomerRecord r in state.Records)
        {
            if (r.Profile == null) r.Profile = new CustomerProfile { Id = r.Id, Name = r.Name };
            if (r.Grudges == null) r.Grudges = new List<Grudge>();
            if (r.Scars == null) r.Scars = new List<Scar>();
            if (r.Memory == null) r.Memory = new List<LogEntry>();
        }
        return state;
    }
}
