/*
 * Keeps a lobby client's ledger in step with the host's over lobby text messages. Each Tick
 * attaches a handler to the lobby service, handles the messages that handler queued, and sends at
 * most one outgoing message per 0.04 s. The host answers requests with chunked snapshots, pushes
 * one every 10 s while others are present, and applies client actions once per nonce. A client
 * requests the ledger once per lobby and save slot and retries on a timer. It collects chunks that
 * match its current nonce and hash, then reassembles, decodes, verifies and decompresses them
 * before handing the JSON to the mod. Leaving the game or the lobby clears all of this state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Il2CppScheduleOne.Networking;
using Il2CppInterop.Runtime;
using Schedule1Opps.Core;
using UnityEngine;

namespace Schedule1Opps;

// Lobby ledger replication. The host answers requests with, and periodically pushes,
// compressed and chunked ledger snapshots over lobby messages; clients forward their
// actions to the host.
internal sealed class LobbyLedgerSync
{
	/// <summary>
	/// A client re-sends its request every 4 s until it has made 4 attempts. It gives up when 16 s
	/// pass after the last attempt or chunk with no attempts left.
	/// </summary>
	private const float RequestRetrySeconds = 4f;
	private const float RequestTimeoutSeconds = 16f;
	private const int MaxAttempts = 4;
	/// <summary>
	/// Spaces outgoing sends so no more than 25 messages go out per second.
	/// </summary>
	private const float SendIntervalSeconds = 0.04f;
	private const int MaxQueuedMessages = 64;
	private readonly OppsMod _mod;
	/// <summary>
	/// Set when collection began from a host push rather than a request, so that adopting or
	/// failing the snapshot shows no messages to the player.
	/// </summary>
	private bool _silentSnapshot;
	private float _nextPush;
	private ILobbyService _service;
	private Il2CppSystem.Action<string> _handler;
	private ulong _lobbyId;
	private string _slot;
	private bool _autoRequested;
	/// <summary>
	/// _nonce names the snapshot being collected. _total and _hash are fixed by its first accepted
	/// chunk and reset to 0 and null between snapshots.
	/// </summary>
	private string _nonce;
	private int _total;
	private string _hash;
	private bool _awaiting;
	private int _attempts;
	private float _nextRequest;
	private float _deadline;
	private float _nextSend;
	private bool _warnedSend;
	private readonly Queue<string> _outbox = new Queue<string>();
	/// <summary>
	/// The lobby callback fills this queue and only Tick drains it, so messages are handled during
	/// the tick rather than inside the callback.
	/// </summary>
	private readonly ConcurrentQueue<string> _incoming = new ConcurrentQueue<string>();
	/// <summary>
	/// Action nonces the host has already applied; the set is emptied whenever it grows past 512
	/// entries.
	/// </summary>
	private readonly HashSet<string> _seenActions = new HashSet<string>();
	private readonly Dictionary<int, string> _chunks = new Dictionary<int, string>();

	internal LobbyLedgerSync(OppsMod mod) { _mod = mod; }

	internal void Tick()
	{
		try { TickCore(); }
		catch (Exception ex) { OppsMod.DebugLog("ledger sync tick failed: " + ex.Message); }
	}

	private void TickCore()
	{
		if (!GameBridge.InGame()) { ResetLobbyState(); return; }
		var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
		if (lobby == null || !lobby.IsInLobby) { ResetLobbyState(); return; }
		// Attach runs before draining so that a new lobby or service gets a handler and the
		// auto-request is re-armed first.
		Attach(lobby);
		DrainIncoming();
		var slot = GameBridge.SlotName();
		// A different save slot drops any partial snapshot and all queued sends, then re-arms the
		// automatic request. A null slot keeps the previous one.
		if (!string.IsNullOrEmpty(slot) && slot != _slot)
		{
			_slot = slot;
			_autoRequested = false;
			_awaiting = false;
			_chunks.Clear();
			_outbox.Clear();
		}
		SendQueued();
		if (lobby.IsHost)
		{
			// The host pushes only when someone else is in the lobby and no encounter is pending,
			// at most once per 10 s of unscaled time.
			if (lobby.PlayerCount > 1 && _mod.Engine != null && _mod.Engine.PendingEncounter == null &&
				UnityEngine.Time.unscaledTime >= _nextPush)
			{
				_nextPush = UnityEngine.Time.unscaledTime + 10f;
				BroadcastLedger();
			}
			return;
		}
		if (_mod.Engine == null) return;
		if (!_autoRequested)
		{
			_autoRequested = true;
			Request(false);
		}
		if (!_awaiting) return;
		var now = UnityEngine.Time.unscaledTime;
		// Example: a request at t=0 sets the next retry to 4 and the deadline to 16. Attempts
		// follow at 4, 8 and 12, each moving both timers. After the fourth, no further sends
		// happen and the client gives up at t=28.
		if (now >= _deadline)
		{
			if (_attempts < MaxAttempts) SendRequest();
			else
			{
				_awaiting = false;
				_chunks.Clear();
				OppsMod.Log("[sync] the host did not answer after " + MaxAttempts.ToString() + " attempts.");
				_mod.LedgerMessage("No host ledger yet", "The host did not answer. Your local ledger was kept; press REFRESH to try again.");
			}
		}
		else if (now >= _nextRequest && _attempts < MaxAttempts) SendRequest();
	}

	internal void Request(bool manual)
	{
		if (!GameBridge.InGame()) return;
		var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
		// With no lobby, or on the host, there is nothing to fetch; only a manual refresh explains
		// why.
		if (lobby == null || !lobby.IsInLobby || lobby.IsHost)
		{
			if (manual) _mod.LedgerMessage("Refresh", "You are the host; this save's ledger is already the source of truth.");
			return;
		}
		_autoRequested = true;
		_awaiting = true;
		_silentSnapshot = false;
		_attempts = 0;
		_chunks.Clear();
		_total = 0;
		_hash = null;
		// A fresh nonce makes chunks from earlier requests or pushes fail the nonce check in
		// HandleMessage.
		_nonce = NewNonce();
		_deadline = UnityEngine.Time.unscaledTime + RequestTimeoutSeconds;
		_nextRequest = UnityEngine.Time.unscaledTime + RequestRetrySeconds;
		if (manual) _mod.LedgerMessage("Refresh", "Asking the host for its ledger...");
		SendRequest();
	}

	private void SendRequest()
	{
		if (!_awaiting || string.IsNullOrEmpty(_nonce)) return;
		var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
		// Losing the lobby or becoming host ends the wait instead of sending.
		if (lobby == null || !lobby.IsInLobby || lobby.IsHost) { _awaiting = false; return; }
		_attempts++;
		// A failed send still counts as an attempt and still restarts both timers.
		try { lobby.SendLobbyMessage(LedgerSyncProtocol.Request(_nonce)); }
		catch (Exception ex) { OppsMod.DebugLog("ledger request send failed: " + ex.Message); }
		_deadline = UnityEngine.Time.unscaledTime + RequestTimeoutSeconds;
		_nextRequest = UnityEngine.Time.unscaledTime + RequestRetrySeconds;
		OppsMod.DebugLog("[sync] request attempt " + _attempts.ToString() + " for " + _slot + ".");
	}

	private void Attach(Lobby lobby)
	{
		// A new lobby ID drops the old subscription and allows one new automatic request.
		if (_lobbyId != lobby.LobbyID)
		{
			Detach();
			_lobbyId = lobby.LobbyID;
			_autoRequested = false;
		}
		ILobbyService current;
		try { current = lobby._lobbyService; }
		catch { return; }
		if (current == null && _service == null) return;
		// IL2CPP wrappers are compared by native pointer, so the same service is not subscribed
		// again on every tick.
		if (current != null && _service != null && current.Pointer == _service.Pointer) return;
		DetachService();
		_service = current;
		if (_service == null) return;
		// The managed callback is wrapped as an IL2CPP Action and kept in _handler so the same
		// delegate can later be unsubscribed.
		_handler = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnLobbyMessage));
		try
		{
			_service.OnLobbyMessage += _handler;
			OppsMod.DebugLog("[sync] listening for lobby messages in lobby " + _lobbyId.ToString() + ".");
		}
		catch (Exception ex)
		{
			// Clearing both lets the next tick try to subscribe again.
			_service = null; _handler = null;
			OppsMod.DebugLog("could not listen for lobby messages: " + ex.Message);
		}
	}

	private void OnLobbyMessage(string message)
	{
		if (string.IsNullOrEmpty(message)) return;
		// Once 64 messages are waiting, further ones are dropped until the next drain.
		if (_incoming.Count >= MaxQueuedMessages) { OppsMod.DebugLog("lobby ledger queue is full; message dropped."); return; }
		_incoming.Enqueue(message);
	}

	private void DrainIncoming()
	{
		while (_incoming.TryDequeue(out var message))
		{
			// Each message is handled on its own, so one failure does not stop the rest of the
			// queue.
			try { HandleMessage(message); }
			catch (Exception ex) { OppsMod.DebugLog("lobby ledger message failed: " + ex.Message); }
		}
	}

	private void HandleMessage(string message)
	{
		if (string.IsNullOrEmpty(message)) return;
		var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
		if (lobby == null || !lobby.IsInLobby) return;
		// Messages are tried as an action, push, request and visit in that order; anything else is
		// treated as a chunk.
		if (LedgerSyncProtocol.TryParseAction(message, out var actionNonce, out var actionKind, out var actionArg))
		{
			if (!lobby.IsHost || _mod.Engine == null) return;
			if (_seenActions.Count > 512) _seenActions.Clear();
			// A repeated nonce is ignored, so each client action is applied at most once while its
			// nonce stays in the set.
			if (!_seenActions.Add(actionNonce)) return; // reliable-channel retransmission, not a user click
			// The host broadcasts only when the action changed something, so clients see the
			// result.
			if (_mod.ApplyRemoteAction(actionKind, actionArg)) BroadcastLedger();
			return;
		}
		if (LedgerSyncProtocol.TryParsePush(message, out var pushNonce))
		{
			if (lobby.IsHost) return;
			// A push starts a silent collection under the host's nonce. If its chunks stall, the
			// timeout path in TickCore re-requests with that same nonce.
			_awaiting = true; _silentSnapshot = true;
			_nonce = pushNonce; _attempts = 0; _chunks.Clear();
			_total = 0; _hash = null;
			_deadline = UnityEngine.Time.unscaledTime + RequestTimeoutSeconds;
			_nextRequest = UnityEngine.Time.unscaledTime + RequestRetrySeconds;
			return;
		}
		if (LedgerSyncProtocol.TryParseRequest(message, out var reqNonce))
		{
			if (!lobby.IsHost || _mod.Engine == null) return;
			// Snapshot messages go through the outbox and leave one per send interval.
			var snapshot = _mod.BuildLedgerSnapshot(reqNonce);
			if (snapshot == null || snapshot.Count == 0) { OppsMod.Log("[sync] cannot answer " + reqNonce + ": the ledger snapshot was not built."); return; }
			for (int i = 0; i < snapshot.Count; i++) _outbox.Enqueue(snapshot[i]);
			OppsMod.Log("[sync] answering ledger request with " + snapshot.Count.ToString() + " chunk(s).");
			return;
		}
		if (LedgerSyncProtocol.TryParseVisit(message, out var visitRecord, out var visitTarget))
		{
			if (lobby.IsHost) return;
			// Only the client whose player key matches the target opens the visit.
			if (string.Equals(visitTarget, GameBridge.PlayerKey(), StringComparison.Ordinal))
				_mod.OpenPendingVisit(visitRecord);
			return;
		}
		if (lobby.IsHost) return;
		if (!LedgerSyncProtocol.TryParseChunk(message, out var nonce, out var index, out var count, out var hash, out var data)) return;
		// Chunks for another nonce, such as late answers to an earlier request, are ignored.
		if (!_awaiting || string.IsNullOrEmpty(_nonce) || nonce != _nonce) return;
		// The first chunk fixes the count and hash. A chunk with a different count is skipped, but
		// a different hash discards the whole snapshot.
		if (_total == 0) _total = count;
		if (_total != count) return;
		if (_hash == null) _hash = hash;
		if (!string.Equals(_hash, hash, StringComparison.Ordinal))
		{
			OppsMod.Log("[sync] rejected a snapshot with mixed chunk hashes.");
			_awaiting = false; _chunks.Clear();
			return;
		}
		// Storing by index makes a repeated chunk overwrite rather than add. Each chunk also
		// pushes back the timeout, so a slow but steady stream is not treated as lost.
		_chunks[index] = data;
		_deadline = UnityEngine.Time.unscaledTime + RequestTimeoutSeconds;
		_nextRequest = UnityEngine.Time.unscaledTime + RequestRetrySeconds;
		// Completion is judged by the number of distinct indexes; TryReassemble then checks the
		// set itself.
		if (_chunks.Count < _total) return;
		if (!LedgerSyncProtocol.TryReassemble(_chunks, _total, out var base64))
		{
			OppsMod.Log("[sync] rejected an incomplete ledger snapshot.");
			_awaiting = false; _chunks.Clear(); return;
		}
		byte[] compressed;
		try { compressed = Convert.FromBase64String(base64); }
		catch { OppsMod.Log("[sync] rejected a snapshot with invalid base64."); _awaiting = false; _chunks.Clear(); return; }
		if (!LedgerSyncProtocol.Verify(_hash, compressed))
		{
			OppsMod.Log("[sync] rejected a snapshot whose hash did not match.");
			_awaiting = false; _chunks.Clear(); return;
		}
		string json;
		try { json = Decompress(compressed); }
		catch (Exception ex)
		{
			OppsMod.Log("[sync] could not decompress the host ledger: " + ex.Message);
			_awaiting = false; _chunks.Clear(); return;
		}
		// The nonce and silent flag are captured before the collection state is cleared, and
		// adoption runs only after clearing.
		var snapshotNonce = _nonce;
		var silent = _silentSnapshot;
		_awaiting = false; _silentSnapshot = false; _chunks.Clear();
		_total = 0; _hash = null; _nonce = null;
		if (_mod.AdoptHostLedger(json, !silent))
			OppsMod.Log("[sync] host snapshot " + snapshotNonce + " applied.");
		else if (!silent) _mod.LedgerMessage("Ledger sync failed", "The host answered, but the snapshot did not match this save. Your local ledger was kept.");
	}

	internal void BroadcastLedger()
	{
		var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
		if (lobby == null || !lobby.IsInLobby || !lobby.IsHost) return;
		if (lobby.PlayerCount <= 1 || _mod.Engine == null) return;
		// The push marker is queued ahead of the chunks under the same fresh nonce, so clients
		// reset their collection before the chunks arrive.
		var nonce = NewNonce();
		var snapshot = _mod.BuildLedgerSnapshot(nonce);
		if (snapshot == null || snapshot.Count == 0) return;
		_outbox.Enqueue(LedgerSyncProtocol.Push(nonce));
		for (int i = 0; i < snapshot.Count; i++) _outbox.Enqueue(snapshot[i]);
	}

	// Non-hosts route UI actions to the host, which applies them.
	internal bool RequestAction(string kind, string arg)
	{
		var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
		// Returns false, queuing nothing, on the host or outside a lobby.
		if (lobby == null || !lobby.IsInLobby || lobby.IsHost) return false;
		try { _outbox.Enqueue(LedgerSyncProtocol.Action(NewNonce(), kind, arg)); return true; }
		catch (Exception ex) { OppsMod.Log("[sync] action not sent: " + ex.Message); return false; }
	}

	// Save owner asks one target client to open a whisper it has resolved locally.
	internal void NotifyVisit(string recordId, string targetKey)
	{
		if (string.IsNullOrEmpty(recordId) || string.IsNullOrEmpty(targetKey)) return;
		try { _outbox.Enqueue(LedgerSyncProtocol.Visit(recordId, targetKey)); }
		catch (Exception ex) { OppsMod.Log("[sync] visit not sent: " + ex.Message); return; }
		// The visit message is followed by a snapshot broadcast, which only goes out from the host
		// with other players present.
		BroadcastLedger();
	}

	/// <summary>
	/// Uses the first 12 hex digits of a new GUID.
	/// </summary>
	private static string NewNonce() { return Guid.NewGuid().ToString("N").Substring(0, 12); }

	private void SendQueued()
	{
		if (_outbox.Count == 0) return;
		if (UnityEngine.Time.unscaledTime < _nextSend) return;
		_nextSend = UnityEngine.Time.unscaledTime + SendIntervalSeconds;
		var lobby = Il2CppScheduleOne.DevUtilities.Singleton<Lobby>.Instance;
		// Without a lobby the whole outbox is dropped.
		if (lobby == null || !lobby.IsInLobby) { _outbox.Clear(); return; }
		// The message is removed only after a successful send, so a failed one is retried at the
		// next interval and order is kept.
		var message = _outbox.Peek();
		try { lobby.SendLobbyMessage(message); _outbox.Dequeue(); _warnedSend = false; }
		catch (Exception ex)
		{
			// Warn once until a send succeeds again.
			if (!_warnedSend) { _warnedSend = true; OppsMod.Log("[sync] lobby send failed: " + ex.Message); }
		}
	}

	private void ResetLobbyState()
	{
		if (_outbox.Count > 0) _outbox.Clear();
		while (_incoming.TryDequeue(out _)) { }
		_awaiting = false; _chunks.Clear(); _total = 0; _hash = null; _nonce = null;
		_autoRequested = false; _silentSnapshot = false;
		_nextPush = 0f; _seenActions.Clear(); _slot = null;
		// Detach runs only when a lobby or service is still attached.
		if (_lobbyId != 0 || _service != null) Detach();
		_lobbyId = 0;
	}

	internal void Dispose()
	{
		Detach();
		_outbox.Clear(); _seenActions.Clear();
		while (_incoming.TryDequeue(out _)) { }
	}

	private void Detach() { DetachService(); _lobbyId = 0; }

	private void DetachService()
	{
		if (_service != null && _handler != null) { try { _service.OnLobbyMessage -= _handler; } catch { } }
		_service = null; _handler = null;
	}

	internal static byte[] Compress(string text)
	{
		var bytes = Encoding.UTF8.GetBytes(text ?? "");
		using (var output = new MemoryStream())
		{
			// The output stream stays open after the gzip stream is disposed, and disposing it
			// flushes the final block before ToArray. Null text compresses as an empty string.
			using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
				gzip.Write(bytes, 0, bytes.Length);
			return output.ToArray();
		}
	}

	internal static string Decompress(byte[] compressed)
	{
		using (var input = new MemoryStream(compressed))
		using (var gzip = new GZipStream(input, CompressionMode.Decompress))
		using (var output = new MemoryStream())
		{
			var buffer = new byte[8192]; int read; int total = 0;
			while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
			{
				total += read;
				// Decompression stops with InvalidDataException once the output exceeds 4,194,304
				// bytes; HandleMessage catches this and rejects the snapshot.
				if (total > 4 * 1024 * 1024) throw new InvalidDataException("The snapshot expands beyond 4 MB.");
				output.Write(buffer, 0, read);
			}
			return Encoding.UTF8.GetString(output.ToArray());
		}
	}
}
