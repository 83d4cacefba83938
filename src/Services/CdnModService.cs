/*
 * Keeps one local folder per server mod in step with a remote manifest whose SHA256 must match the
 * mod's expected hash, and returns the folder paths in input order. EnsureAsync handles mods one
 * at a time and turns timeouts and HTTP failures into localized InvalidOperationExceptions.
 * DownloadOneAsync validates every manifest path. It then either takes a fast path, when the
 * marker and file sizes agree, or fetches differing files and deletes unlisted ones. Each download
 * is streamed to a .part file, checked for size and hash, then moved into place. One HttpClient
 * serves all calls until Dispose.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolnoMex.Localization;

namespace SolnoMex.Services;

// Downloads a server's mod manifest and keeps the local mods folder in sync
// with it. A small marker records the verified manifest hash, and files absent
// from the manifest are deleted. Each file is verified by size and SHA256
// during download.
public sealed class CdnModService : IDisposable
{
    private const string MarkerFile = ".prirerex-manifest";
    /// <summary>
    /// Only letters, digits, underscore and hyphen are allowed, so a mod folder is always a single
    /// segment directly under ModsRoot.
    /// </summary>
    private static readonly Regex FolderPattern = new(
        "^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant);
    private readonly HttpClient http = new() { Timeout = OperationTimeout };
    /// <summary>
    /// Static, so it is set before the instance field http reads it. It serves both as HttpClient's
    /// whole-request limit and as the per-read window in DownloadFileAsync.
    /// </summary>
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(60);

    // On-disk parent folder for all downloaded server mods under
    // LocalApplicationData.
    public static string ModsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        UiText.ApiApp, UiText.ApiMods);

    // Downloads or verifies every required mod, one after another. Returning an
    // empty list is a valid success when a server has no launch mods.
    public async Task<IReadOnlyList<string>> EnsureAsync(
        IReadOnlyList<Ar16ServerMod> mods,
        IProgress<ModProgress> progress,
        CancellationToken ct)
    {
        var roots = new List<string>(mods.Count);
        for (var index = 0; index < mods.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var displayName = mods[index].DisplayName;
            try
            {
                // HttpClient's Timeout and the per-read CancelAfter cancel without touching ct, so
                // the filters below report them as timeouts. Cancellation by the caller propagates
                // unchanged, as do exceptions already built by Failure.
                roots.Add(await DownloadOneAsync(mods[index], index, mods.Count, progress, ct));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw Failure(AppLoc.MessageTimedOut, displayName);
            }
            catch (HttpRequestException exception)
            {
                // 403 maps to blocked and 404 to missing file. Any other status, or a failure with
                // no status, maps to a generic download failure.
                throw exception.StatusCode switch
                {
                    System.Net.HttpStatusCode.Forbidden => Failure(AppLoc.MessageBlocked, displayName),
                    System.Net.HttpStatusCode.NotFound => Failure(AppLoc.MessageMissingFile, displayName),
                    _ => Failure(AppLoc.MessageDownloadFailed, displayName),
                };
            }
            catch (HttpIOException)
            {
                throw Failure(AppLoc.MessageDownloadFailed, displayName);
            }
        }
        return roots;
    }

    private async Task<string> DownloadOneAsync(
        Ar16ServerMod mod, int modIndex, int modCount,
        IProgress<ModProgress> progress, CancellationToken ct)
    {
        var modName = mod.DisplayName;
        if (!FolderPattern.IsMatch(mod.Folder) || mod.Folder is "." or ".." ||
            string.IsNullOrWhiteSpace(mod.ManifestUrl))
            throw Failure(modName);

        // Normalised to trimmed lowercase because ToHex always yields lowercase hex, so the
        // comparison is not case-sensitive.
        var expectedManifestHash = (mod.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
        var manifestBytes = await http.GetByteArrayAsync(mod.ManifestUrl, ct);
        if (ToHex(SHA256.HashData(manifestBytes)) != expectedManifestHash)
            throw Failure(modName);
        var manifest = JsonSerializer.Deserialize<ModManifest>(manifestBytes)
            ?? throw Failure(modName);
        // A manifest is rejected as a whole before anything on disk changes. This happens when its
        // root is invalid, it lists no files, or any path is unsafe or any size is negative.
        if (!ValidRoot(manifest.Root) || manifest.Files.Count == 0 ||
            manifest.Files.Any(f => !ValidRelative(f.Path) || f.Size < 0))
            throw Failure(modName);

        var localRoot = Path.Combine(ModsRoot, mod.Folder);
        // The trailing separator makes FullInside's prefix test exact, so a root of ModA does not
        // accept a path inside a sibling such as ModA2.
        var fullRoot = Path.GetFullPath(localRoot) + Path.DirectorySeparatorChar;
        var marker = Path.Combine(localRoot, MarkerFile);
        var total = (ulong)manifest.Files.Sum(f => f.Size);
        // The fast path trusts the marker plus file sizes alone and hashes no file contents. If
        // any listed file is missing or has a different length, a full sync runs.
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == expectedManifestHash &&
            manifest.Files.All(f =>
            {
                var file = new FileInfo(FullInside(fullRoot, f.Path));
                return file is { Exists: true } && file.Length == f.Size;
            }))
        {
            progress.Report(new ModProgress(modName, modIndex, modCount, 100, total, total));
            return localRoot;
        }

        Directory.CreateDirectory(localRoot);
        // The marker is removed before syncing, so an interrupted run cannot leave a stale marker
        // that would trigger the fast path next time.
        File.Delete(marker);
        ulong done = 0;
        // Full, case-insensitive paths of every file to keep. Anything else under the folder,
        // including leftover .part files, is deleted by the cleanup pass.
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // The marker is launcher metadata, not server payload.
            Path.GetFullPath(marker)
        };

        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var localPath = FullInside(fullRoot, file.Path);
            expected.Add(localPath);
            // An existing file is reused only when both its size and its SHA256 match the
            // manifest.
            if (await ExistingFileMatches(localPath, file, ct))
            {
                done += (ulong)file.Size;
                progress.Report(new ModProgress(
                    modName, modIndex, modCount, CalculatePercent(done, total), done, total));
                continue;
            }

            var parent = Path.GetDirectoryName(localPath)!;
            Directory.CreateDirectory(parent);
            // The callback receives the running byte count for the current file, so progress adds
            // it to the total done before this file. For example, with 300 bytes done and 50 read,
            // it reports 350.
            var eventBase = done;
            await DownloadFileAsync(UrlFor(mod.ManifestUrl, manifest.Root + file.Path),
                localPath, file, modName, bytes =>
                    progress.Report(new ModProgress(
                        modName, modIndex, modCount, CalculatePercent(eventBase + bytes, total),
                        eventBase + bytes, total)), ct);
            done += (ulong)file.Size;
            progress.Report(new ModProgress(
                modName, modIndex, modCount, CalculatePercent(done, total), done, total));
        }

        // Remove every file the manifest does not list, then any emptied folders.
        foreach (var existing in Directory.EnumerateFiles(localRoot, "*", SearchOption.AllDirectories))
            if (!expected.Contains(Path.GetFullPath(existing)))
                File.Delete(existing);
        // Deepest paths come first, so a parent folder is tested only after its emptied children
        // are gone. For example, a/b is deleted, then a.
        foreach (var directory in Directory.EnumerateDirectories(localRoot, "*", SearchOption.AllDirectories)
            .OrderByDescending(path => path.Length))
            if (!Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);

        // The marker is written only after every file is verified and every extra file is removed.
        File.WriteAllText(marker, expectedManifestHash);
        progress.Report(new ModProgress(modName, modIndex, modCount, 100, total, total));
        return localRoot;
    }

    private async Task DownloadFileAsync(
        Uri uri, string destination, ManifestFile metadata, string displayName,
        Action<ulong> onBytes, CancellationToken ct)
    {
        // Data is written to a sibling .part file, so the destination is replaced only by a fully
        // verified file.
        var partial = destination + ".part";
        // With ResponseHeadersRead the HttpClient timeout covers only the wait for headers. The
        // body is limited by the attempt token below.
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using (var output = File.Create(partial))
        using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            var buffer = new byte[81_920];
            ulong total = 0;
            // The timeout limits each read rather than the whole download: every successful read
            // restarts the 60 second window, so a slow but steady file can run past it.
            attempt.CancelAfter(OperationTimeout);
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(), attempt.Token);
                if (read <= 0) break;
                attempt.CancelAfter(OperationTimeout);
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                sha.AppendData(buffer, 0, read);
                total += (ulong)read;
                onBytes(total);
            }
            // Both the byte count and the streamed hash must equal the manifest entry, otherwise
            // the partial file is discarded.
            if ((long)total != metadata.Size ||
                ToHex(sha.GetHashAndReset()) != metadata.Sha256.Trim().ToLowerInvariant())
            {
                // The stream is closed first so that the delete is not blocked by the open handle.
                output.Close();
                File.Delete(partial);
                throw Failure(displayName);
            }
        }
        // The move overwrites any older copy at the destination.
        File.Move(partial, destination, true);
    }

    private static async Task<bool> ExistingFileMatches(
        string path, ManifestFile metadata, CancellationToken ct)
    {
        var info = new FileInfo(path);
        // The length check avoids hashing files that cannot match.
        if (!info.Exists || info.Length != metadata.Size) return false;
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return ToHex(hash) == metadata.Sha256.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The root must start with one of NameSource's two prefixes, end with '/', be under 400
    /// characters, and contain no empty, '.', '..' or backslash segment. For example, 'x//y/' fails
    /// on its empty segment.
    /// </summary>
    private static bool ValidRoot(string value)
        => (value.StartsWith(NameSource.J(), StringComparison.Ordinal) ||
            value.StartsWith(NameSource.j(), StringComparison.Ordinal)) &&
            value.EndsWith('/') && value.Length < 400 &&
            value.TrimEnd('/').Split('/').All(part =>
                part.Length > 0 && part != "." && part != ".." && !part.Contains('\\'));

    /// <summary>
    /// Paths must be relative, use forward slashes only, contain no drive colon or control
    /// characters, and have no empty, '.' or '..' segment.
    /// </summary>
    private static bool ValidRelative(string value)
        => value.Length > 0 && value.Length <= 255 && value[0] != '/' &&
            !value.Contains('\\') && !value.Contains(':') &&
            !value.Any(char.IsControl) &&
            value.Split('/').All(part =>
                part.Length > 0 && part != "." && part != "..");

    private static string FullInside(string root, string relativePath)
    {
        // GetFullPath resolves any remaining '..', and the prefix test then throws on anything
        // that would land outside the mod folder.
        var combined = Path.GetFullPath(Path.Combine(
            root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!combined.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(AppLoc.ProgressPathError);
        return combined;
    }

    private static Uri UrlFor(string manifestUrl, string relative)
    {
        var baseUri = new Uri(manifestUrl);
        // Encode each URL segment but never the separators. The relative path has
        // already been validated against traversal and drive-qualified paths.
        var encoded = "/" + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
        return new Uri(baseUri, encoded);
    }

    /// <summary>
    /// For example, 50 of 200 bytes gives 25. Zero total bytes counts as complete, and the result
    /// is capped at 100.
    /// </summary>
    private static double CalculatePercent(ulong done, ulong total)
        => total == 0 ? 100 : Math.Min(100, done * 100.0 / total);
    private static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    /// <summary>
    /// These return the exception rather than throwing it, so callers write throw Failure(...) and
    /// the compiler sees the path end.
    /// </summary>
    private static Exception Failure(string modName) =>
        Failure(AppLoc.MessageDownloadFailed, modName);
    private static Exception Failure(string template, string modName)
        => new InvalidOperationException(
            Loc.Current.Format(template, modName));

    /// <summary>
    /// Missing JSON properties fall back to their defaults. An absent file list therefore becomes
    /// empty and is rejected by the check in DownloadOneAsync.
    /// </summary>
    private sealed class ModManifest
    {
        [System.Text.Json.Serialization.JsonPropertyName("root")]
        public string Root { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("files")]
        public List<ManifestFile> Files { get; set; } = [];
    }

    /// <summary>
    /// Size is in bytes and Sha256 is hex in either case. Both are checked during download and
    /// reuse.
    /// </summary>
    private sealed class ManifestFile
    {
        [System.Text.Json.Serialization.JsonPropertyName("path")]
        public string Path { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("size")]
        public long Size { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;
    }

    /// <summary>
    /// Disposes the shared HttpClient, after which no further downloads can run.
    /// </summary>
    public void Dispose() => http.Dispose();
}
