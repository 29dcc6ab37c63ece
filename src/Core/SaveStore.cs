/*
 * Keeps one JSON ledger per save slot under UserData/Schedule1Opps in the current working
 * directory. Load reads the file and decodes it through SaveCodec. When decoding reports invalid
 * JSON, Load moves the file aside with Archive and returns null, so the caller starts a fresh
 * ledger. Save writes the encoded state to a .tmp file and then moves it over the ledger, so a
 * write that fails partway leaves the previous ledger untouched. Save and Archive both set
 * LastError and LastPath, and Load reads LastError after archiving so its warning can explain a
 * move that failed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Schedule1Opps.Core;

/// <summary>One ledger file per save slot in UserData/Schedule1Opps beside the game.</summary>
public sealed class SaveStore
{
    public string RootPath { get; }
    public string LastError { get; private set; } = "";
    public string LastPath { get; private set; } = "";

    public SaveStore()
    {
        RootPath = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "Schedule1Opps");
    }

    private string PathFor(string slot)
    {
        // Each invalid file-name character becomes '_', so slot "a/b" maps to "a_b.ledger.json",
        // and two slots differing only in such characters share one file.
        foreach (char c in Path.GetInvalidFileNameChars()) slot = slot.Replace(c, '_');
        return Path.Combine(RootPath, slot + ".ledger.json");
    }

    /// <summary>
    /// Null when there is no usable ledger; problems are collected in warnings. An unreadable
    /// file is archived so the next save does not overwrite it.
    /// </summary>
    public GameState? Load(string slot, out List<string> warnings)
    {
        warnings = new List<string>();
        string path = PathFor(slot);
        // A missing file means no ledger yet, so null comes back with no warning.
        if (!File.Exists(path)) return null;
        string json;
        try { json = File.ReadAllText(path); }
        catch (Exception ex)
        {
            warnings.Add("Could not read the ledger " + path + ": " + ex.Message);
            return null;
        }
        GameState state = SaveCodec.Decode(json, out List<string> decodeWarnings);
        warnings.AddRange(decodeWarnings);
        // Decode's warnings for empty or unparsable text contain "not valid JSON". Matching that
        // phrase is how a broken file is told apart from one that only had records dropped, which
        // still loads.
        if (decodeWarnings.Exists(w => w.IndexOf("not valid JSON", StringComparison.OrdinalIgnoreCase) >= 0))
        {
            Archive(slot);
            warnings.Add("The unreadable ledger for " + slot + " was set aside" +
                (string.IsNullOrEmpty(LastError) ? "" : " (" + LastError + ")") + "; a new one starts.");
            return null;
        }
        return state;
    }

    public bool Save(GameState state, string slot)
    {
        string path = PathFor(slot);
        try
        {
            Directory.CreateDirectory(RootPath);
            string temp = path + ".tmp";
            File.WriteAllText(temp, SaveCodec.Encode(state, true));
            // Overwrite is on, so an existing ledger is replaced in one move.
            File.Move(temp, path, true);
            LastPath = path;
            LastError = "";
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    /// <summary>Moves the slot's ledger aside as .old-&lt;stamp&gt;. Failure only sets LastError.</summary>
    public void Archive(string slot)
    {
        string path = PathFor(slot);
        try
        {
            if (File.Exists(path))
            {
                string stamped = path + ".old-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string target = stamped;
                // Two archives in the same second would collide, so a suffix is tried as "-2",
                // "-3" and so on until a free name is found.
                for (int n = 2; File.Exists(target); n++) target = stamped + "-" + n;
                File.Move(path, target);
                LastPath = target;
            }
            LastError = "";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }
}
