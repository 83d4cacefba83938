/*
 * Reads a game server's workshop mod list over UDP, then looks up the mod titles through the Steam
 * Web API. GetServerModsAsync filters the query ports and runs the blocking socket work on the
 * thread pool. It makes up to three rounds with a 400 ms pause between them, and each round tries
 * the ports in order until one gives a parsed list. For each port the reply is fetched and, if
 * split, put back together. Rule entries with two-byte names are then joined, unescaped and
 * decoded into id and name pairs, and the names are replaced with Workshop titles where the lookup
 * succeeds.
 */
using SolnoMex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolnoMex.Services;

public sealed class ServerQueryService
{
    private const int QueryTimeoutMs = 1500;
    private const int MaxProtocolRetries = 3;

    public async Task<IReadOnlyList<WorkshopMod>> GetServerModsAsync(string ip, IEnumerable<int> queryPorts, CancellationToken ct = default)
    {
        // Ports outside 1..65535 and duplicates are dropped, so [0, 27016, 27016] becomes [27016].
        int[] ports = queryPorts.Where(p => p > 0 && p < 65536).Distinct().ToArray();
        if (ports.Length == 0)
            throw new InvalidOperationException("Server has no query port to read the workshop mod list from.");

        for (int attempt = 1; attempt <= MaxProtocolRetries; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // Task.Run keeps the synchronous Receive calls, each of which can wait QueryTimeoutMs,
            // off the caller's thread; a null or empty result counts as a failed round.
            IReadOnlyList<WorkshopMod>? mods = await Task.Run(() => TryReadRules(ip, ports, ct), ct);
            if (mods is { Count: > 0 })
                return await ResolveModNamesAsync(mods, ct);

            // There is no pause after the last round, so the exception follows the third failure
            // at once.
            if (attempt < MaxProtocolRetries)
                await Task.Delay(400, ct);
        }

        throw new ServerUnreachableException("Couldn't read the server's mod list over the query protocol.");
    }

    private static IReadOnlyList<WorkshopMod>? TryReadRules(string ip, int[] ports, CancellationToken ct)
    {
        foreach (int port in ports)
        {
            ct.ThrowIfCancellationRequested();
            // Any exception for this port, such as a receive timeout or an index past the end of a
            // short packet, is swallowed and the next port is tried.
            try
            {
                byte[]? payload = TransactRules(ip, port);
                if (payload is null) continue;

                IReadOnlyList<WorkshopMod>? mods = TryParseRules(payload);
                if (mods is { Count: > 0 }) return mods;
            }
            catch { }
        }
        return null;
    }

    private static byte[]? TransactRules(string ip, int port)
    {
        using var udp = new UdpClient();
        // With this timeout, a Receive that gets no datagram within 1.5 s throws a
        // SocketException, which TryReadRules catches.
        udp.Client.ReceiveTimeout = QueryTimeoutMs;
        // Connecting fixes the remote endpoint, so Send needs no address and Receive only accepts
        // datagrams from that host and port.
        udp.Connect(ip, port);
        var anyEp = new IPEndPoint(IPAddress.Any, 0);

        // Request a challenge number from the dedicated server.
        byte[] challengeRequest = [0xFF, 0xFF, 0xFF, 0xFF, 0x56, 0xFF, 0xFF, 0xFF, 0xFF];
        udp.Send(challengeRequest, challengeRequest.Length);
        byte[] reply = udp.Receive(ref anyEp);

        // If the server answered with a challenge, repeat the request with it.
        if (reply.Length >= 9 && reply[4] == 0x41)
        {
            // Bytes 5 to 8 of the challenge reply are sent back unchanged in place of the four
            // 0xFF bytes of the first request.
            byte[] rulesRequest = [0xFF, 0xFF, 0xFF, 0xFF, 0x56, reply[5], reply[6], reply[7], reply[8]];
            udp.Send(rulesRequest, rulesRequest.Length);
            reply = udp.Receive(ref anyEp);
        }

        // A reply under five bytes has no header and type byte to check.
        if (reply.Length < 5) return null;

        if (reply[0] == 0xFF && reply[1] == 0xFF && reply[2] == 0xFF && reply[3] == 0xFF)
            return reply; // single-packet reply

        // The twelve-byte minimum covers the reads of byte 8, byte 9 and the payload from offset
        // 12.
        if (reply[0] == 0xFE && reply[1] == 0xFF && reply[2] == 0xFF && reply[3] == 0xFF && reply.Length >= 12)
            return TransactMultiPacket(udp, reply);

        return null;
    }

    private static byte[]? TransactMultiPacket(UdpClient udp, byte[] first)
    {
        // Byte 8 of the first packet gives the number of parts, and only 1 to 32 is accepted.
        int total = first[8];
        if (total is < 1 or > 32) return null;

        var chunks = new byte[total][];
        StoreChunk(chunks, first);
        var anyEp = new IPEndPoint(IPAddress.Any, 0);

        int received = 1;
        // A duplicate or out-of-range index does not advance the count, and a timeout here throws
        // out to TryReadRules.
        while (received < total)
        {
            byte[] packet = udp.Receive(ref anyEp);
            // A short packet or one without the 0xFE marker ends collection, and the empty slots
            // then make the result null.
            if (packet.Length < 12 || packet[0] != 0xFE) break;
            if (StoreChunk(chunks, packet)) received++;
        }

        using var ms = new MemoryStream();
        // Parts are joined by index, not by arrival order.
        foreach (byte[]? chunk in chunks)
        {
            if (chunk is null) return null;
            ms.Write(chunk, 0, chunk.Length);
        }
        return ms.ToArray();
    }

    private static bool StoreChunk(byte[][] chunks, byte[] packet)
    {
        // Byte 9 is the part index and the first 12 bytes are dropped as header; a repeated index
        // returns false so each part is counted once.
        int index = packet[9];
        if (index < 0 || index >= chunks.Length || chunks[index] is not null) return false;
        chunks[index] = packet[12..];
        return true;
    }

    private static IReadOnlyList<WorkshopMod>? TryParseRules(byte[] packet)
    {
        if (packet.Length < 7 || packet[4] != 0x45) return null;

        // The rule count is little-endian, so bytes 0x03, 0x00 give 3.
        int ruleCount = packet[5] | (packet[6] << 8);
        byte[]? ruleData = ExtractRuleData(packet, ruleCount);
        if (ruleData is null) return null;

        return ParseWorkshopRules(Unescape(ruleData));
    }

    private static byte[]? ExtractRuleData(byte[] packet, int ruleCount)
    {
        // Sorting by part number lets Values concatenate the parts in order 1..n.
        var chunks = new SortedDictionary<int, byte[]>();
        int chunkTotal = 0;
        int i = 7;

        // Each rule is a null-terminated name followed by a null-terminated value, read until
        // ruleCount rules are consumed or the packet ends.
        for (int rule = 0; rule < ruleCount && i < packet.Length; rule++)
        {
            int nameStart = i;
            while (i < packet.Length && packet[i] != 0) i++;
            int nameLen = i - nameStart;
            i++; // skip name terminator

            int valueStart = i;
            while (i < packet.Length && packet[i] != 0) i++;
            int valueLen = i - valueStart;
            i++; // skip value terminator

            // Only rules with a two-byte name and a non-empty value are kept; the name's first
            // byte is the part number and its second is the total.
            if (nameLen != 2 || valueLen == 0) continue;

            int part = packet[nameStart];
            int total = packet[nameStart + 1];
            if (part is < 1 or >= 32 || total is < 1 or >= 32 || part > total) continue;

            // chunkTotal takes the total of the last kept rule, and a repeated part number
            // overwrites the earlier value.
            chunkTotal = total;
            chunks[part] = packet[valueStart..(valueStart + valueLen)];
        }

        // The parts must be exactly 1..total, so a total of 3 with only parts 1 and 3 returns
        // null.
        if (chunkTotal == 0 || chunks.Count != chunkTotal) return null;
        for (int n = 1; n <= chunkTotal; n++)
        {
            if (!chunks.ContainsKey(n)) return null;
        }

        using var ms = new MemoryStream();
        foreach (byte[] chunk in chunks.Values) ms.Write(chunk, 0, chunk.Length);
        return ms.ToArray();
    }

    private static byte[] Unescape(byte[] data)
    {
        var output = new List<byte>(data.Length);
        for (int i = 0; i < data.Length; i++)
        {
            // A 0x01 followed by 0x01, 0x02 or 0x03 becomes a single 0x01, 0x00 or 0xFF, so 01 02
            // 41 becomes 00 41; any other pair, or a trailing 0x01, is copied as is.
            if (data[i] == 0x01 && i + 1 < data.Length)
            {
                switch (data[i + 1])
                {
                    case 0x01: output.Add(0x01); i++; continue;
                    case 0x02: output.Add(0x00); i++; continue;
                    case 0x03: output.Add(0xFF); i++; continue;
                }
            }
            output.Add(data[i]);
        }
        return output.ToArray();
    }

    private static IReadOnlyList<WorkshopMod>? ParseWorkshopRules(byte[] data)
    {
        int p = 0;
        if (data.Length < 5) return null;

        int protocolVersion = data[p++];
        // Only versions 2 and 3 are accepted, and the byte after the version is skipped unread.
        if (protocolVersion != 0x02 && protocolVersion != 0x03) return null;

        p++;

        // Each set bit in this little-endian mask skips a 4-byte field, so mask 0x0005 has two
        // bits set and skips 8 bytes.
        int bitmask = data[p] | (data[p + 1] << 8);
        p += 2;
        p += 4 * BitOperations.PopCount((uint)bitmask);

        if (p >= data.Length) return null;

        // The mod count is a single byte, so a list holds at most 255 mods.
        int modCount = data[p++];
        var mods = new List<WorkshopMod>(modCount);
        for (int m = 0; m < modCount; m++)
        {
            if (p + 5 > data.Length) return null;
            // Each mod starts with four skipped bytes and then an id length of 1 to 8.
            p += 4;
            int idLen = data[p++];
            if (idLen is < 1 or > 8) return null;
            // Using >= rather than > makes sure a name-length byte follows the id.
            if (p + idLen >= data.Length) return null;

            ulong id = 0;
            // The id is little-endian, so length 2 with bytes 0x34, 0x12 gives 0x1234.
            for (int b = 0; b < idLen; b++) id |= ((ulong)data[p + b]) << (8 * b);
            p += idLen;

            int nameLen = data[p++];
            if (p + nameLen > data.Length) return null;
            var name = Encoding.UTF8.GetString(data, p, nameLen);
            p += nameLen;

            // A single zero id rejects the whole list.
            if (id == 0) return null;
            mods.Add(new WorkshopMod { Id = id, Name = name });
        }

        return mods.Count == modCount ? mods : null;
    }

    private static async Task<IReadOnlyList<WorkshopMod>> ResolveModNamesAsync(
        IReadOnlyList<WorkshopMod> mods,
        CancellationToken ct)
    {
        Dictionary<ulong, string> namesById;
        try
        {
            namesById = await ResolveNamesFromSteamApiAsync(mods, ct);
        }
        catch when (!ct.IsCancellationRequested)
        {
            // If the lookup fails for any reason other than cancellation, the server-supplied
            // names are returned; a cancellation propagates.
            return mods;
        }

        // If the lookup succeeds but lacks any id, the method throws and lists every missing id,
        // such as "123, 456".
        ulong[] missing = mods.Where(m => !namesById.ContainsKey(m.Id)).Select(m => m.Id).ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidOperationException(
                "Couldn't resolve Steam Workshop mod details for these mod(s): " +
                string.Join(", ", missing) + ".");
        }

        return mods.Select(m => new WorkshopMod
        {
            Id = m.Id,
            Name = namesById.TryGetValue(m.Id, out string? name) && !string.IsNullOrEmpty(name) ? name : m.Name
        }).ToList();
    }

    /// <summary>
    /// One client with a 15 s timeout is shared by all lookups.
    /// </summary>
    private static readonly HttpClient WorkshopHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static async Task<Dictionary<ulong, string>> ResolveNamesFromSteamApiAsync(
        IReadOnlyList<WorkshopMod> mods,
        CancellationToken ct)
    {
        // The form sends itemcount plus publishedfileids[0] to [n-1], one field per mod in list
        // order.
        var form = new List<KeyValuePair<string, string>> { new("itemcount", mods.Count.ToString()) };
        for (int i = 0; i < mods.Count; i++)
            form.Add(new KeyValuePair<string, string>($"publishedfileids[{i}]", mods[i].Id.ToString()));

        using var content = new FormUrlEncodedContent(form);
        using HttpResponseMessage resp = await WorkshopHttp.PostAsync(
            (Environment.GetEnvironmentVariable("SOLNOMEX_STEAM_API_URL") ?? "https://api.steampowered.com") + "/IPublishedFileService/GetDetails/v1/",
            content, ct);
        // A non-success status throws, which sends ResolveModNamesAsync to its fallback.
        resp.EnsureSuccessStatusCode();

        using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var namesById = new Dictionary<ulong, string>();

        if (doc.RootElement.TryGetProperty("response", out JsonElement response) &&
            response.TryGetProperty("publishedfiledetails", out JsonElement details) &&
            details.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in details.EnumerateArray())
            {
                // Only entries with result 1 are kept, and ids come as strings that must parse as
                // ulong.
                if (!item.TryGetProperty("result", out JsonElement result) || result.GetInt32() != 1) continue;
                if (!item.TryGetProperty("publishedfileid", out JsonElement idElement)) continue;
                if (!ulong.TryParse(idElement.GetString(), out ulong id)) continue;

                // A missing or null title is stored as "Unknown Workshop Item", so the id still
                // counts as resolved.
                namesById[id] = item.TryGetProperty("title", out JsonElement titleElement)
                    ? titleElement.GetString() ?? "Unknown Workshop Item"
                    : "Unknown Workshop Item";
            }
        }

        return namesById;
    }
}
