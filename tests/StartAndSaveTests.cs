/*
 * Covers start-up and per-slot ledger files: the startup report, a ledger written to its slot's
 * file some time after a change and read back on the next launch, and the cases where an existing
 * file is moved aside to an .old- copy. Several tests open a new Game on the same folder to act as
 * a later launch; the earlier Game has to be disposed first, since it holds the console and the
 * working directory. Ledgers are checked both through the load message and by reading or editing
 * the JSON text directly.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Schedule1Opps.Tests;

/// <summary>The start, and each save keeping its own ledger.</summary>
public class StartAndSaveTests
{
    [Fact]
    public void The_mod_starts_in_the_stand_in_world_with_its_hooks_installed()
    {
        using var game = new Game();
        game.Run("wait 1");
        // Each line of the startup report names a hook or setting the mod brought up, and no
        // [ERROR] line may appear anywhere in the output.
        Assert.Contains("Deal hook: on", game.Output);
        Assert.Contains("Police aftermath: on (2x)", game.Output);
        Assert.Contains("Phone app: enabled (OPPS icon, start hook)", game.Output);
        Assert.Contains("Ledger hotkey: F7", game.Output);
        Assert.Contains("Saves: " + game.Ledgers, game.Output);
        Assert.DoesNotContain("[ERROR]", game.Output);
    }

    /// <summary>
    /// Reads the slot_1 ledger in this game's folder; File.ReadAllText throws if the file has not
    /// been written yet.
    /// </summary>
    private static string LedgerText(Game game) { return File.ReadAllText(Path.Combine(game.Ledgers, "slot_1.ledger.json")); }

    [Fact]
    public void A_slot_gets_its_ledger_saved_after_a_change_and_loaded_on_the_next_start()
    {
        string folder;
        using (var game = new Game())
        {
            folder = game.Folder;
            string log = game.Run("save slot_1", "day 3", "customer c1 Kyle Cooley rel=3", "wait 1");
            Assert.Contains("Ledger for slot_1: 0 opps, 0 watching", log);
            game.Run("deal c1 units=1/2", "wait 0.5");
            // Half a unit after the deal, the file must not show the Shorted grudge yet: the write
            // is delayed, so the file may be missing or still hold the earlier state.
            Assert.False(File.Exists(Path.Combine(game.Ledgers, "slot_1.ledger.json")) && LedgerText(game).Contains("Shorted"));
            game.Run("wait 2");
            // Two more units is enough for the delayed write to land.
            Assert.Contains("\"Shorted\"", LedgerText(game));
            // A scene load resets what is bound to the world and keeps the ledger.
            Assert.Contains("[scene] transient runtime reset", game.Run("menu", "save slot_1", "wait 1"));
            Assert.Contains("[WATCHED 1]", game.Run("phone", "wait 1", "tap OPPS", "wait 0.5", "screen"));
        }
        using (var again = new Game(folder))
        {
            string log = again.Run("save slot_1", "day 3", "wait 1");
            // The next launch in the same folder loads the written file, and the shorted customer
            // counts as one watching.
            Assert.Contains("Ledger for slot_1: 0 opps, 1 watching", log);
        }
        // A ledger from before save identities is kept while the game still reports day 0.
        using (var older = new Game(folder))
        {
            // Zeroing SaveCreatedTicks in the file recreates that case; the unchanged watching
            // count shows the file was loaded and not archived.
            File.WriteAllText(Path.Combine(older.Ledgers, "slot_1.ledger.json"),
                Regex.Replace(LedgerText(older), "\"SaveCreatedTicks\": \\d+", "\"SaveCreatedTicks\": 0"));
            Assert.Contains("Ledger for slot_1: 0 opps, 1 watching", older.Run("day 0", "save slot_1", "wait 1"));
        }
    }

    [Fact]
    public void A_different_game_in_the_slot_or_a_corrupt_file_archives_the_ledger()
    {
        using var game = new Game();
        // created=1000 and then created=2000 give the two launches different save creation values,
        // so the second one finds a ledger written for another save.
        game.Run("save slot_1 created=1000", "day 3", "customer c1 Kyle Cooley", "wait 1", "deal c1 units=0/2", "quit");
        game.Dispose();
        using var second = new Game(game.Folder);
        string log = second.Run("save slot_1 created=2000", "day 3", "wait 1");
        Assert.Contains("written for a different save", log);
        Assert.Contains("Ledger for slot_1: 0 opps, 0 watching", log);
        Assert.Single(Directory.GetFiles(second.Ledgers, "slot_1.ledger.json.old-*"));

        // A file that is not JSON is handled like a mismatch: archived, and the slot starts with
        // an empty ledger.
        File.WriteAllText(Path.Combine(second.Ledgers, "slot_2.ledger.json"), "{ broken");
        log = second.Run("save slot_2", "wait 1");
        Assert.Contains("not valid JSON", log);
        Assert.Contains("Ledger for slot_2: 0 opps", log);
        Assert.Single(Directory.GetFiles(second.Ledgers, "slot_2.ledger.json.old-*"));
    }

    [Fact]
    public void A_ledger_from_1_2_0_is_archived_and_repaired()
    {
        using var game = new Game();
        // A rel=2 customer who is shorted and then served at quality 0 ends up at rank 1, which
        // the file confirms before it is edited.
        game.Run("save slot_1", "day 3", "customer c1 Kyle Cooley rel=2", "wait 1", "deal c1 units=0/2", "deal c1 quality=0", "wait 3");
        Assert.Contains("\"Rank\": 1", LedgerText(game));
        game.Dispose();
        // Changing only the ModVersion field makes the next load treat the file as written by
        // 1.2.0, which triggers the repair.
        File.WriteAllText(Path.Combine(game.Ledgers, "slot_1.ledger.json"), LedgerText(game).Replace("\"ModVersion\": \"1.3.0\"", "\"ModVersion\": \"1.2.0\""));
        using var again = new Game(game.Folder);
        string log = again.Run("save slot_1", "day 3", "wait 1");
        // The repair removes both grudges and returns the customer to watching; the archive keeps
        // the file as it was, and the rewritten ledger carries 1.3.0 again.
        Assert.Contains("1.2.0 handover repair: removed 2 false grudge(s), restored 1 customer(s) to watching.", log);
        Assert.Contains("Ledger for slot_1: 0 opps, 1 watching", log);
        Assert.Single(Directory.GetFiles(game.Ledgers, "slot_1.ledger.json.old-*"));
        Assert.Contains("\"ModVersion\": \"1.3.0\"", LedgerText(game));
    }
}
