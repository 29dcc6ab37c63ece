using System.Collections.Generic;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Schedule1Opps.Core;
using Xunit;

namespace Schedule1Opps.Tests;

/// <summary>Co-op: the test plays the other player on the lobby channel.</summary>
public class CoopTests
{
    private static List<string> Join(bool host)
    {
        var sent = new List<string>();
        Lobby.Instance.IsInLobby = true;
        Lobby.Instance.IsHost = host;
        Lobby.Instance.PlayerCount = 2;
        Lobby.Instance.MessageSent += sent.Add;
        return sent;
    }

    private static List<string> Snapshot(string nonce, long created)
    {
        var engine = OppsEngine.CreateNew(new BalanceConfig(), "slot_1", 7UL, "1.3.0");
        engine.State.SaveCreatedTicks = created;
        engine.ObserveCustomer(new CustomerProfile { Id = "c1", Name = "Kyle Cooley", Relationship = 0.4f }, 3, false);
        engine.ObserveDeal(new DealObservation { CustomerId = "c1", Day = 3, QuantityMatch = 0f, RelationshipDrop = 0.2f }, 3);
        return LedgerSyncProtocol.Encode(nonce, LobbyLedgerSync.Compress(SaveCodec.Encode(engine.Export("slot_1"), false)));
    }

    [Fact]
    public void A_joiner_adopts_the_host_snapshot_and_rejects_one_for_another_save()
    {
        using var game = new Game();
        var sent = Join(false);
        game.Run("save slot_1", "day 3", "wait 1");
        string nonce = null;
        foreach (string m in sent) if (LedgerSyncProtocol.TryParseRequest(m, out var n)) nonce = n;
        Assert.NotNull(nonce);

        foreach (string chunk in Snapshot(nonce, 0)) Lobby.Instance._lobbyService.Receive(chunk);
        string log = game.Run("wait 1", "phone", "wait 1", "tap OPPS", "wait 0.5", "screen");
        Assert.Contains("[toast] Ledger synced", log);
        Assert.Contains("[OPPS 1]", log);

        Lobby.Instance._lobbyService.Receive(LedgerSyncProtocol.Push("p2"));
        foreach (string chunk in Snapshot("p2", 42)) Lobby.Instance._lobbyService.Receive(chunk);
        Assert.Contains("[sync] rejected the host snapshot: it belongs to a different save.", game.Run("wait 1"));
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
        Lobby.Instance._lobbyService.Receive(LedgerSyncProtocol.Action("a1", "gift", "c1:100"));
        Lobby.Instance._lobbyService.Receive(LedgerSyncProtocol.Action("a2", "deal", "c2;1;1;0;2;2;150;0;;3"));
        game.Run("wait 1");
        Assert.Equal(900f, MoneyManager.Instance.cashBalance, 1);
        Assert.Equal(OppStatus.Pacified, Game.Engine.State.Find("c1").Status);
        Assert.Equal(GrudgeKind.StoodUp, Game.Engine.State.Find("c2").DominantGrudge().Kind);
        Assert.Contains(sent, m => LedgerSyncProtocol.TryParsePush(m, out _));
    }
}
