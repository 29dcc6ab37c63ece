/*
 * Co-op tests drive the in-process Game through scripted console lines while posing as the other
 * lobby member. Join marks the shared Lobby singleton as a two-player lobby and records every
 * outgoing message. Messages from the other side are injected through the lobby service's Receive.
 * Snapshot builds a separate engine with one customer, exports and compresses its ledger, and
 * splits it into sync chunks under a given nonce. The last test instead launches OtherHost, a
 * second Host.dll process, and both sides meet through a lobby folder inside the game's folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Schedule1Opps.Core;
using Xunit;

namespace Schedule1Opps.Tests;

/// <summary>Co-op: the test plays the other player on the lobby channel, or runs it as a second host.</summary>
public class CoopTests
{
    /// <summary>A second host program beside the test's own, typed to like the first; Run returns what it printed.</summary>
    private sealed class OtherHost : IDisposable
    {
        /// <summary>
        /// Child process with stdin and stdout redirected, so Run can type commands and read the
        /// replies.
        /// </summary>
        private readonly Process _process;

        public OtherHost(string folder)
        {
            Directory.CreateDirectory(folder);
            // Runs Host.dll from the test's own output folder with --fast and works in the given
            // folder, which is created just before.
            _process = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--fast" })
            {
                WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true,
            });
        }

        /// <summary>Types the lines, then "cash", and reads up to that command's answer.</summary>
        public string Run(params string[] lines)
        {
            foreach (string line in lines.Append("cash")) _process.StandardInput.WriteLine(line);
            // One answer is expected for each typed line starting with cash, plus the appended
            // one. For example, the lines "cash 500" and "wait 3" give 2, so reading stops at the
            // second "[host] cash" line.
            int answers = lines.Count(l => l.StartsWith("cash")) + 1;
            var output = new System.Text.StringBuilder();
            // The for-increment appends each line after the body has checked it, so the final
            // "[host] cash" line is included. A null read, meaning the output has ended, stops the
            // loop early.
            for (string read; answers > 0 && (read = _process.StandardOutput.ReadLine()) != null; output.AppendLine(read))
                if (read.StartsWith("[host] cash")) answers--;
            return output.ToString();
        }

        public void Dispose()
        {
            // Asks the host to quit and kills it if it has not exited within ten seconds.
            _process.StandardInput.WriteLine("quit");
            if (!_process.WaitForExit(10000)) _process.Kill();
        }
    }

    private static List<string> Join(bool host)
    {
        var sent = new List<string>();
        // Sets static lobby state shared by every test, which is why the assembly turns off
        // parallel runs.
        Lobby.Instance.IsInLobby = true;
        Lobby.Instance.IsHost = host;
        Lobby.Instance.PlayerCount = 2;
        // Every message the mod sends to the lobby lands in the returned list, in send order.
        Lobby.Instance.MessageSent += sent.Add;
        return sent;
    }

    private static List<string> Snapshot(string nonce, long created)
    {
        var engine = OppsEngine.CreateNew(new BalanceConfig(), "slot_1", 7UL, "1.3.0");
        // The first test passes 0 here and its snapshot is adopted; it then passes 42 and that
        // snapshot is rejected as belonging to a different save.
        engine.State.SaveCreatedTicks = created;
        engine.ObserveCustomer(new CustomerProfile { Id = "c1", Name = "Kyle Cooley", Relationship = 0.4f }, 3, false);
        engine.ObserveDeal(new DealObservation { CustomerId = "c1", Day = 3, QuantityMatch = 0f, RelationshipDrop = 0.2f }, 3);
        // The engine's export is encoded by SaveCodec, compressed, then cut into
        // LedgerSyncProtocol chunks tagged with the nonce.
        return LedgerSyncProtocol.Encode(nonce, LobbyLedgerSync.Compress(SaveCodec.Encode(engine.Export("slot_1"), false)));
    }

    [Fact]
    public void A_joiner_adopts_the_host_snapshot_and_rejects_one_for_another_save()
    {
        using var game = new Game();
        var sent = Join(false);
        game.Run("save slot_1", "day 3", "wait 1");
        string nonce = null;
        // The joiner sends its ledger request by itself. The nonce of the last request found is
        // the one the answering chunks must carry.
        foreach (string m in sent) if (LedgerSyncProtocol.TryParseRequest(m, out var n)) nonce = n;
        Assert.NotNull(nonce);

        // The chunks are fed in as though the host had answered that request.
        foreach (string chunk in Snapshot(nonce, 0)) Lobby.Instance._lobbyService.Receive(chunk);
        string log = game.Run("wait 1", "phone", "wait 1", "tap OPPS", "wait 0.5", "screen");
        Assert.Contains("[toast] Ledger synced", log);
        Assert.Contains("[OPPS 1]", log);

        // A push under a new nonce, p2, announces an unrequested snapshot. The chunks that follow
        // carry another creation stamp and are expected to be rejected.
        Lobby.Instance._lobbyService.Receive(LedgerSyncProtocol.Push("p2"));
        foreach (string chunk in Snapshot("p2", 42)) Lobby.Instance._lobbyService.Receive(chunk);
        Assert.Contains("[sync] rejected the host snapshot: it belongs to a different save.", game.Run("wait 1"));

        // A request the host never answers is sent four times, then given up with a message.
        sent.Clear();
        // Only requests sent after the clear are counted, so all four come from this refresh.
        log = game.Run("tap REFRESH", "wait 40");
        Assert.Equal(4, sent.Count(m => LedgerSyncProtocol.TryParseRequest(m, out _)));
        Assert.Contains("the host did not answer after 4 attempts", log);
    }

    [Fact]
    public void The_host_applies_a_joiner_gift_and_deal_and_rebroadcasts()
    {
        using var game = new Game();
        var sent = Join(true);
        game.Run("save slot_1", "day 3", "cash 1000", "customer c1 Kyle Cooley rel=2", "customer c2 Jess Ray rel=4", "wait 1",
            "deal c1 units=0/2", "wait 1");
        sent.Clear();
        Lobby.Instance._lobbyService.Receive(LedgerSyncProtocol.Action("a1", "gift", "c1:100"));
        // The same action id a1 arrives twice, and the host is expected to apply it once, so cash
        // falls only from 1000 to 900.
        Lobby.Instance._lobbyService.Receive(LedgerSyncProtocol.Action("a1", "gift", "c1:100"));
        // A deal reported by the joiner for c2; the test relies only on it leaving a StoodUp
        // grudge.
        Lobby.Instance._lobbyService.Receive(LedgerSyncProtocol.Action("a2", "deal", "c2;1;1;0;2;2;150;0;;3"));
        game.Run("wait 1");
        Assert.Equal(900f, MoneyManager.Instance.cashBalance, 1);
        Assert.Equal(OppStatus.Pacified, Game.Engine.State.Find("c1").Status);
        Assert.Equal(GrudgeKind.StoodUp, Game.Engine.State.Find("c2").DominantGrudge().Kind);
        // After applying the actions, the host sends a fresh push to the lobby.
        Assert.Contains(sent, m => LedgerSyncProtocol.TryParsePush(m, out _));
    }

    [Fact]
    public void An_opp_walks_up_to_the_joiner_whose_phone_opens_on_the_demand_and_the_host_is_paid()
    {
        using var game = new Game();
        string lobby = Path.Combine(game.Folder, "lobby");
        // Both processes use the same lobby folder; the joiner works in its own folder beside it
        // inside the game's folder.
        using var joiner = new OtherHost(Path.Combine(game.Folder, "joiner"));
        game.Run("lobby host " + lobby, "save slot_1", "day 3", "cash 1000", "player at=300,300",
            "customer c1 Kyle Cooley rel=2 at=30,0", "wait 2", "deal c1 units=0/2", "wait 1");
        // The joiner stands at 0,0 and the opp at 30,0, matching the expected 30m walk. The host's
        // player at 300,300 is far from both.
        joiner.Run("lobby join " + lobby, "save slot_1", "day 3", "cash 500", "player at=0,0", "wait 3");
        string due = "day " + Game.Engine.State.Find("c1").NextMoveDay;
        // Both sides jump to the opp's move day, read from the host's engine.
        joiner.Run(due);

        string walk = game.Run(due, "wait 40");
        Assert.Contains("Kyle Cooley is walking up to collect (30m)", walk);
        Assert.Contains("[say] Kyle Cooley: ", walk);
        Assert.Contains("presented a demand in person", walk);
        // The joiner's Pay button must show this amount, and once the joiner taps it the host's
        // cash is expected to drop by it.
        float tribute = Game.Engine.PendingEncounter.Options[0].Cost;

        string demand = joiner.Run("wait 1", "screen");
        Assert.Contains("A DEMAND", demand);
        Assert.Contains("[Pay " + Text.Money(tribute) + "]", demand);
        joiner.Run("tap Pay", "wait 1");
        game.Run("wait 1");
        Assert.Equal(1000f - tribute, MoneyManager.Instance.cashBalance, 1);
        Assert.Null(Game.Engine.PendingEncounter);
        Assert.Equal(1, Game.Engine.State.Stats.EncountersResolved);
    }
}
