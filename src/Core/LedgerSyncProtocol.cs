using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Schedule1Opps.Core;

/// <summary>
/// Lobby message format of the co-op ledger sync. Every message is <c>S1OPPS|v1|tag|field|...|end</c>
/// with an exact field count: the prefix and the closing <c>end</c> make other mods' messages, garbage
/// and truncated messages parse as nothing. Caller strings travel as UTF-8 base64, so they may hold any
/// character, the separator included.
/// </summary>
public static class LedgerSyncProtocol
{
    private const string Prefix = "S1OPPS|v1|";
    private const string End = "end";
    // Base64 characters per chunk (a multiple of 4); keeps a chunk message near 2.5k characters.
    private const int ChunkChars = 2400;

    /// <summary>Splits base64 of <paramref name="gz"/> into chunk messages, indexed from 0, each carrying the SHA-256 of the compressed bytes.</summary>
    public static List<string> Encode(string nonce, byte[] gz)
    {
        var data = Convert.ToBase64String(gz);
        var hash = Hash(gz);
        int count = Math.Max(1, (data.Length + ChunkChars - 1) / ChunkChars);
        var messages = new List<string>(count);
        for (int i = 0; i < count; i++)
        {
            int start = i * ChunkChars;
            messages.Add(Pack("C", B64(nonce), Num(i), Num(count), hash, data.Substring(start, Math.Min(ChunkChars, data.Length - start))));
        }
        return messages;
    }

    /// <summary>Client to host: send your ledger, chunked under this nonce.</summary>
    public static string Request(string nonce) { return Pack("R", B64(nonce)); }

    /// <summary>Host to all: a snapshot under this nonce follows.</summary>
    public static string Push(string nonce) { return Pack("P", B64(nonce)); }

    /// <summary>Client to host: apply this action; the nonce dedupes retransmissions.</summary>
    public static string Action(string nonce, string kind, string arg) { return Pack("A", B64(nonce), B64(kind), B64(arg)); }

    /// <summary>Host to one client: open the resolved visit <paramref name="recordId"/> if you are <paramref name="targetKey"/>.</summary>
    public static string Visit(string recordId, string targetKey) { return Pack("V", B64(recordId), B64(targetKey)); }

    public static bool TryParseAction(string msg, out string nonce, out string kind, out string arg)
    {
        nonce = kind = arg = null;
        return Unpack(msg, "A", 3, out var f) && Text(f[0], out nonce) && nonce.Length > 0 && Text(f[1], out kind) && Text(f[2], out arg);
    }

    public static bool TryParsePush(string msg, out string nonce)
    {
        nonce = null;
        return Unpack(msg, "P", 1, out var f) && Text(f[0], out nonce) && nonce.Length > 0;
    }

    public static bool TryParseRequest(string msg, out string nonce)
    {
        nonce = null;
        return Unpack(msg, "R", 1, out var f) && Text(f[0], out nonce) && nonce.Length > 0;
    }

    public static bool TryParseVisit(string msg, out string recordId, out string targetKey)
    {
        recordId = targetKey = null;
        return Unpack(msg, "V", 2, out var f) && Text(f[0], out recordId) && Text(f[1], out targetKey);
    }

    public static bool TryParseChunk(string msg, out string nonce, out int index, out int count, out string hash, out string data)
    {
        nonce = hash = data = null; index = count = 0;
        if (!Unpack(msg, "C", 5, out var f) || !Text(f[0], out nonce) || nonce.Length == 0) return false;
        if (!int.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out index)) return false;
        if (!int.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out count) || index >= count) return false;
        hash = f[3]; data = f[4];
        return hash.Length > 0;
    }

    /// <summary>Joins chunks 0..total-1 in order; false when any is missing.</summary>
    public static bool TryReassemble(Dictionary<int, string> chunks, int total, out string base64)
    {
        base64 = null;
        if (chunks == null || total <= 0) return false;
        var sb = new StringBuilder();
        for (int i = 0; i < total; i++)
        {
            if (!chunks.TryGetValue(i, out var part) || part == null) return false;
            sb.Append(part);
        }
        base64 = sb.ToString();
        return true;
    }

    /// <summary>True when <paramref name="hash"/> is the SHA-256 (lower-case hex) of the compressed bytes.</summary>
    public static bool Verify(string hash, byte[] compressed)
    {
        return hash != null && compressed != null && string.Equals(hash, Hash(compressed), StringComparison.Ordinal);
    }

    private static string Hash(byte[] bytes) { return Convert.ToHexStringLower(SHA256.HashData(bytes)); }

    private static string Num(int value) { return value.ToString(CultureInfo.InvariantCulture); }

    private static string B64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? "")); }

    private static bool Text(string b64, out string text)
    {
        text = null;
        try { text = Encoding.UTF8.GetString(Convert.FromBase64String(b64)); return true; }
        catch (FormatException) { return false; }
    }

    private static string Pack(string tag, params string[] fields)
    {
        return Prefix + tag + "|" + string.Join("|", fields) + "|" + End;
    }

    // Fields of a message with this tag and exactly this many fields, closed by End.
    private static bool Unpack(string msg, string tag, int fieldCount, out string[] fields)
    {
        fields = null;
        if (msg == null || !msg.StartsWith(Prefix + tag + "|", StringComparison.Ordinal)) return false;
        var parts = msg.Substring(Prefix.Length + tag.Length + 1).Split('|');
        if (parts.Length != fieldCount + 1 || parts[fieldCount] != End) return false;
        fields = parts;
        return true;
    }
}
