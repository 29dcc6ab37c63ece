using System;
using System.IO;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using MelonLoader;
using Schedule1Opps.Core;
using Schedule1Opps.Host;

namespace Schedule1Opps.Tests;

/// <summary>
/// One run of the host in a folder of its own, driven with the player's typed commands; the mod's
/// settings start from their defaults. Run returns what the host and the mod printed meanwhile.
/// </summary>
internal sealed class Game : IDisposable
{
    private static readonly string Home = Directory.GetCurrentDirectory();
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    public readonly string Folder;
    public readonly HostSession Host;

    public Game(string folder = null)
    {
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "opps-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Directory.SetCurrentDirectory(Folder);
        // A fresh launch: the stand-in keeps preferences in memory only, so they are dropped here.
        ((System.Collections.IList)typeof(MelonPreferences).GetField("Categories",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        Console.SetOut(_out);
        Host = new HostSession(_out);
    }

    /// <summary>The running mod's engine.</summary>
    public static OppsEngine Engine { get { return OppsMod.Instance.Engine; } }

    /// <summary>The unlocked customer's NPC with that id, or null.</summary>
    public static NPC Npc(string id)
    {
        foreach (Customer c in Customer.UnlockedCustomers) if (c.NPC.ID == id) return c.NPC;
        return null;
    }

    public string Ledgers { get { return Path.Combine(Folder, "UserData", "Schedule1Opps"); } }

    /// <summary>Everything printed since the host started, the mod's startup report included.</summary>
    public string Output { get { return _out.ToString(); } }

    public string Run(params string[] lines)
    {
        int start = _out.GetStringBuilder().Length;
        foreach (string line in lines) Host.Execute(line);
        return _out.ToString().Substring(start);
    }

    private bool _quit;

    /// <summary>Quits the game (once) and puts the console and folder back.</summary>
    public void Dispose()
    {
        if (_quit) return;
        _quit = true;
        Host.Dispose();
        Console.SetOut(_console);
        Directory.SetCurrentDirectory(Home);
    }
}
