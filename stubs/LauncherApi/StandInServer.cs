// Stand-in for the non-public launcher API (server list, facets, mod catalog, CDN, launcher version),
// for Steam's GetDetails call and for the game servers' query ports (A2S rules with DayZ's mod list).
// It serves its data folder for real: it filters, sorts, pages, counts and hashes what is there.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace LauncherApi;

public sealed class StandInServer : IDisposable
{
    private const string ServerKey = "solnomex-launcher"; // the launcher's LauncherVersion.ModsServerKey
    private const int PacketSize = 64; // small, so the rules reply goes out in several packets
    private const int RulePartSize = 40; // small, so the mod list is cut into several rules
    private readonly string _data;
    private readonly HttpListener _http = new();
    private readonly List<UdpClient> _udp = [];
    private readonly byte[] _challenge = RandomNumberGenerator.GetBytes(4);
    private bool _stopped;

    public string BaseUrl { get; }

    /// <summary>When set, the facets call answers 500, as a broken facets service would.</summary>
    public bool FacetsDown { get; set; }

    private StandInServer(string dataDir, int port)
    {
        _data = dataDir;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _http.Prefixes.Add(BaseUrl + "/");
    }

    public static StandInServer Start(string dataDir, int port = 0)
    {
        var server = new StandInServer(dataDir, port);
        server._http.Start();
        _ = server.ServeAsync();
        foreach (var s in server.Servers())
        {
            try
            {
                var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Int(s, "query_port")));
                server._udp.Add(udp);
                _ = server.AnswerAsync(udp, Str(s, "addr"));
            }
            catch (SocketException)
            {
                // A second instance on the same data leaves the query ports to the first one.
            }
        }
        return server;
    }

    // ---- HTTP ----

    private async Task ServeAsync()
    {
        while (!_stopped)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        int status;
        byte[] body;
        try { (status, body) = Route(ctx.Request); }
        catch (Exception e) { (status, body) = (500, Encoding.UTF8.GetBytes(e.Message)); }
        ctx.Response.StatusCode = status;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    private (int, byte[]) Route(HttpListenerRequest req)
    {
        var path = Uri.UnescapeDataString(req.Url!.AbsolutePath);
        var q = req.QueryString;
        if (path == "/api/v1/servers") return Ok(ServerPage(q));
        if (path == "/api/v1/facets") return FacetsDown ? (500, []) : Ok(Facets());
        if (path == "/api/v1/mods") return Catalog(q);
        if (path == "/IPublishedFileService/GetDetails/v1/") return Ok(Details(req));
        if (path == "/api/v1/launcher") return Ok(Launcher());
        if (path == "/api/v1/launcher/SolnoMex.exe") return (200, File.ReadAllBytes(DataPath("launcher/SolnoMex.exe")));
        if (path.StartsWith("/cdn/")) return (200, Manifest(Path.GetFileNameWithoutExtension(path)));
        // "j/" is the placeholder NameSource.j() returns in the launcher, not a real CDN path.
        if (path.StartsWith("/j/") && File.Exists(DataPath("cdn/" + path[3..])))
            return (200, File.ReadAllBytes(DataPath("cdn/" + path[3..])));
        return (404, []);
    }

    private JsonObject ServerPage(System.Collections.Specialized.NameValueCollection q)
    {
        IEnumerable<JsonObject> s = Servers();
        if (q.GetValues("addr") is { } addrs) s = s.Where(x => addrs.Contains(Str(x, "addr")));
        if (q["q"] is { } text) s = s.Where(x => Str(x, "name").Contains(text, StringComparison.OrdinalIgnoreCase));
        if (q["map"] is { } map) s = s.Where(x => Str(x, "map").Equals(map, StringComparison.OrdinalIgnoreCase));
        if (q["version"] is { } version) s = s.Where(x => Str(x, "version") == version);
        if (q["modded"] is { } modded) s = s.Where(x => Bool(x, "modded") == (modded == "1"));
        if (int.TryParse(q["min_players"], out var min)) s = s.Where(x => Int(x, "players") >= min);
        foreach (var flag in new[] { "battleye", "first_person", "private_hive", "whitelist" })
            if (q[flag] == "1") s = s.Where(x => Bool(x, flag));
        s = q["occupancy"] switch
        {
            "empty" => s.Where(x => Int(x, "players") == 0),
            "low-mid" => s.Where(x => Int(x, "players") > 0 && Int(x, "players") < Int(x, "max_players")),
            "full" => s.Where(x => Int(x, "players") >= Int(x, "max_players")),
            _ => s, // "featured" brings its threshold as min_players
        };
        s = q["sort"] switch
        {
            "players" => s.OrderByDescending(x => Int(x, "players")),
            "players_peak" => s.OrderByDescending(x => Int(x, "players_peak")),
            "name" => s.OrderBy(x => Str(x, "name")),
            // "status": servers seen last come first, then by players.
            _ => s.OrderByDescending(x => x["last_seen"]?.GetValue<long>() ?? 0).ThenByDescending(x => Int(x, "players")),
        };
        var all = s.ToList();
        var offset = int.Parse(q["offset"] ?? "0");
        var fields = q["fields"] is { } f && f != "all" ? f.Split(',') : null;
        var page = all.Skip(offset).Take(int.Parse(q["limit"] ?? "50"))
            .Select(x => fields is null ? x.DeepClone() : new JsonObject(x.Where(kv => fields.Contains(kv.Key))
                .Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone()))))
            .ToArray();
        return new JsonObject
        {
            ["ok"] = true, ["total"] = all.Count, ["returned"] = page.Length, ["offset"] = offset,
            ["servers"] = new JsonArray(page),
        };
    }

    private JsonObject Facets()
    {
        JsonArray Count(string key, bool label) => new(Servers().GroupBy(x => Str(x, key))
            .OrderByDescending(g => g.Count())
            .Select(g =>
            {
                var o = new JsonObject { ["name"] = g.Key };
                if (label) o["label"] = Str(g.First(), "map_name");
                o["servers"] = g.Count();
                o["players"] = g.Sum(x => Int(x, "players"));
                return (JsonNode)o;
            }).ToArray());
        return new JsonObject { ["ok"] = true, ["maps"] = Count("map", true), ["versions"] = Count("version", false) };
    }

    // The server's mod catalog: its Workshop items, then its CDN mods with their manifests.
    // A listed server without an entry in mods.json runs no mods: an empty list; an unlisted one, 404.
    private (int, byte[]) Catalog(System.Collections.Specialized.NameValueCollection q)
    {
        if (q["server_key"] != ServerKey) return (403, []);
        var ip = q["ip"] ?? "";
        var entry = Read("mods.json", "{}")[ip] ?? (Servers().Any(s => Str(s, "addr") == ip) ? new JsonObject() : null);
        if (entry is null) return (404, []);
        var workshop = Read("workshop.json", "{}");
        var mods = new JsonArray();
        foreach (var id in Ids(entry))
        {
            var item = workshop[id.ToString()];
            mods.Add(Mod(Str(item, "name"), Str(item, "title"), "workshop", id.ToString(), "", "", 0, ""));
        }
        foreach (var folder in entry["cdn"]?.AsArray().Select(n => n!.GetValue<string>()) ?? [])
        {
            var size = Directory.EnumerateFiles(DataPath("cdn/" + folder), "*", SearchOption.AllDirectories)
                .Sum(p => new FileInfo(p).Length);
            mods.Add(Mod(folder, folder, "cdn", null, "1", Sha(Manifest(folder)), size, $"{BaseUrl}/cdn/{folder}.json"));
        }
        return Ok(new JsonObject { ["ok"] = true, ["mods"] = mods });
    }

    private static JsonObject Mod(string folder, string name, string source, string? workshopId, string version,
        string sha256, long size, string manifestUrl) => new()
    {
        ["folder"] = folder, ["name"] = name, ["source"] = source, ["workshop_id"] = workshopId,
        ["version"] = version, ["sha256"] = sha256, ["size"] = size, ["manifest_url"] = manifestUrl,
        ["error"] = null,
    };

    // Built from the folder's files each time; the catalog's hash is over these exact bytes.
    private byte[] Manifest(string folder)
    {
        var dir = DataPath("cdn/" + folder);
        var files = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(p => (JsonNode)new JsonObject
            {
                ["path"] = Path.GetRelativePath(dir, p).Replace('\\', '/'),
                ["size"] = new FileInfo(p).Length,
                ["sha256"] = Sha(File.ReadAllBytes(p)),
            }).ToArray();
        // "j/" is the placeholder NameSource.j() returns in the launcher, not a real CDN path.
        var manifest = new JsonObject { ["root"] = $"j/{folder}/", ["files"] = new JsonArray(files) };
        return Encoding.UTF8.GetBytes(manifest.ToJsonString());
    }

    // Steam's GetDetails: titles of the known Workshop items; unknown ids get result 9.
    private JsonObject Details(HttpListenerRequest req)
    {
        var form = HttpUtility.ParseQueryString(new StreamReader(req.InputStream).ReadToEnd());
        var workshop = Read("workshop.json", "{}");
        var items = Enumerable.Range(0, int.Parse(form["itemcount"] ?? "0"))
            .Select(i => form[$"publishedfileids[{i}]"] ?? "")
            .Select(id => (JsonNode)(workshop[id]?["title"] is { } title
                ? new JsonObject { ["publishedfileid"] = id, ["result"] = 1, ["title"] = title.GetValue<string>() }
                : new JsonObject { ["publishedfileid"] = id, ["result"] = 9 }))
            .ToArray();
        return new JsonObject { ["response"] = new JsonObject { ["publishedfiledetails"] = new JsonArray(items) } };
    }

    private JsonObject Launcher() => new()
    {
        ["ok"] = true,
        ["version"] = File.ReadAllText(DataPath("launcher/version.txt")).Trim(),
        ["url"] = BaseUrl + "/api/v1/launcher/SolnoMex.exe",
        ["sha256"] = Sha(File.ReadAllBytes(DataPath("launcher/SolnoMex.exe"))),
    };

    // ---- A2S rules on a server's query port ----

    private async Task AnswerAsync(UdpClient udp, string addr)
    {
        while (!_stopped)
        {
            try
            {
                var r = await udp.ReceiveAsync();
                var b = r.Buffer;
                if (b.Length < 9 || b[4] != 0x56) continue;
                // A request without our challenge gets the challenge (0x41), one with it the rules.
                byte[][] replies = b.AsSpan(5, 4).SequenceEqual(_challenge)
                    ? RulesPackets(addr)
                    : [[0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. _challenge]];
                foreach (var packet in replies) await udp.SendAsync(packet, r.RemoteEndPoint);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
        }
    }

    private byte[][] RulesPackets(string addr)
    {
        var workshop = Read("workshop.json", "{}");
        var ids = Read("mods.json", "{}")[addr] is { } entry ? Ids(entry).ToList() : [];
        // DayZ's mod list: version, a skipped byte, a bitmask with one 4-byte field, the mod count,
        // then per mod 4 skipped bytes, the id (length, little-endian) and the name (length, UTF-8).
        var list = new List<byte> { 0x02, 0x00, 0x01, 0x00, 0, 0, 0, 0, (byte)ids.Count };
        foreach (var id in ids)
        {
            var name = Encoding.UTF8.GetBytes(Str(workshop[id.ToString()], "name"));
            list.AddRange([0, 0, 0, 0, 8]);
            for (var i = 0; i < 8; i++) list.Add((byte)(id >> (8 * i)));
            list.Add((byte)name.Length);
            list.AddRange(name);
        }
        // Escaped so no value holds a NUL, then cut into rules named by two bytes: part, total.
        var escaped = list.SelectMany(x => x switch
        {
            0x01 => new byte[] { 0x01, 0x01 },
            0x00 => [0x01, 0x02],
            0xFF => [0x01, 0x03],
            _ => [x],
        }).ToArray();
        var parts = escaped.Chunk(RulePartSize).ToArray();
        var reply = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x45, (byte)(parts.Length + 1), 0 };
        reply.AddRange(("dedicated\0"u8 + "1\0"u8).ToArray());
        for (var i = 0; i < parts.Length; i++)
            reply.AddRange([(byte)(i + 1), (byte)parts.Length, 0, .. parts[i], 0]);
        // A split reply: id, packet count, index and size before each piece.
        var pieces = reply.Chunk(PacketSize).ToArray();
        return pieces.Select((p, i) => (byte[])[0xFE, 0xFF, 0xFF, 0xFF, 1, 0, 0, 0, (byte)pieces.Length, (byte)i,
            PacketSize, 0, .. p]).ToArray();
    }

    // ---- data ----

    private string DataPath(string relative) => Path.Combine(_data, relative);

    private JsonNode Read(string file, string empty) =>
        JsonNode.Parse(File.Exists(DataPath(file)) ? File.ReadAllText(DataPath(file)) : empty)!;

    private IEnumerable<JsonObject> Servers() => Read("servers.json", "[]").AsArray().Select(n => n!.AsObject());

    private static IEnumerable<ulong> Ids(JsonNode entry) =>
        entry["workshop"]?.AsArray().Select(n => n!.GetValue<ulong>()) ?? [];

    private static string Str(JsonNode? o, string key) => o?[key]?.GetValue<string>() ?? "";
    private static int Int(JsonObject o, string key) => o[key]?.GetValue<int>() ?? 0;
    private static bool Bool(JsonObject o, string key) => o[key]?.GetValue<bool>() ?? false;
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static (int, byte[]) Ok(JsonNode json) => (200, Encoding.UTF8.GetBytes(json.ToJsonString()));

    public void Dispose()
    {
        _stopped = true;
        _http.Close();
        foreach (var udp in _udp) udp.Dispose();
    }
}
