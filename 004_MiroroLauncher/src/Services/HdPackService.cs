/*
 * Installs optional high-resolution texture packs into the client folder. The source is the
 * configured HD pack URL, which is either an http(s) base address or a local directory. A manifest
 * is loaded, signature-checked when remote, and reduced to known non-1x packs whose file entries
 * are validated to sit under that pack's texture folder. InstallAsync walks the files: any file
 * already present with the right size and hash is kept, and the rest are downloaded or copied into
 * a staging folder and moved into place. Per-file completion hashes and pack sizes persist in one
 * JSON state file, which lets an interrupted install resume and which IsInstalled and SizeOf also
 * read.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Miroro.Update;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

/// <summary>Optional HD artwork packs.</summary>
public sealed class HdPackService
{
    /// <summary>
    /// Resolved against the source root, by UrlOf over HTTP or by Path.Combine for a local folder.
    /// </summary>
    public const string ManifestName = "pack-hd.json";

    /// <summary>Known pack ids; 1x is the shipped artwork.</summary>
    public static readonly string[] Resolutions = ["1x", "2x", "4x"];
    /// <summary>
    /// IsInstalled always reports this id present, and InstallAsync refuses it.
    /// </summary>
    public const string Standard = "1x";

    private readonly LauncherConfig _config;
    /// <summary>
    /// Called on each use rather than captured once, so the client folder may change between calls;
    /// SameRoot compares recorded roots against its current value.
    /// </summary>
    private readonly Func<string> _clientRoot;
    private readonly Action<string> _log;

    public HdPackService(LauncherConfig config, Func<string> clientRoot, Action<string>? log = null)
    {

        _config = config;
        _clientRoot = clientRoot;
        // A null log becomes a no-op, so _log can be called unconditionally.
        _log = log ?? (static _ => { });
    }

    /// <summary>
    /// Null becomes empty, which makes IsConfigured false; surrounding whitespace is ignored.
    /// </summary>
    private string Source => (_config.Cdn.HdPackUrl ?? "").Trim();

    public bool IsConfigured => Source.Length > 0;

    public bool IsRemote => IsHttp;

    /// <summary>
    /// Only these two prefixes, matched case-insensitively, count as remote; any other value is
    /// treated as a local folder path.
    /// </summary>
    private bool IsHttp => Source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || Source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kept under the install root, not the client root; each pack's recorded ClientRoot ties its
    /// progress back to a particular client folder.
    /// </summary>
    private string StateFile => Path.Combine(_config.Paths.InstallRoot, "config", "hd-pack-state.json");
    /// <summary>
    /// Files land here before being moved into the client; after an install the folder is deleted
    /// only if it holds no files.
    /// </summary>
    private string StagingRoot => Path.Combine(_config.Paths.InstallRoot, "hd-pack-attente");

    /// <summary>
    /// Validate requires every manifest path to start with this prefix followed by the pack id and
    /// a slash.
    /// </summary>
    private const string AllowedPrefix = "Dofus_Data/StreamingAssets/Content/Map/Textures/";

    /// <summary>
    /// Fallback sizes for SizeOf when the state file holds no positive size for the id.
    /// </summary>
    private static readonly Dictionary<string, long> NominalBytes = new()
    {
        ["2x"] = 4_058_700_000L,
        ["4x"] = 8_568_500_000L,
    };

    /// <summary>The launcher knows the packs by their own ids — never lets the hub invent one.</summary>
    public static bool IsKnown(string id) => id is not null && Array.IndexOf(Resolutions, id) >= 0;

    /// <summary>arg0 of the n× pack, null for 1x (nothing to prepend).</summary>
    public static string? ArgumentOf(string id) => id switch
    {
        "2x" => "--hdReady",
        "4x" => "--4kReady",
        _ => null,
    };

    /// <summary>
    /// Backslashes become slashes. On macOS, a path under the streaming-assets Content folder is
    /// rerooted under the separate macOS content folder. Finally, slashes become the platform
    /// separator.
    /// </summary>
    private static string CheminLocal(string relatif)
    {
        const string content = "Dofus_Data/StreamingAssets/Content/";
        var path = relatif.Replace('\\', '/');
        if (OperatingSystem.IsMacOS() && path.StartsWith(content, StringComparison.Ordinal))
        {
            path = "DofusContent/Content/" + path[content.Length..];
        }
        return path.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>1x is the shipped pack — always there. An n× one needs its files complete and current.</summary>
    public bool IsInstalled(string id)
    {
        if (id == Standard)
        {
            return true;
        }
        // Unknown ids are reported as not installed, whatever the state file holds.
        if (!IsKnown(id))
        {
            return false;
        }
        var state = ReadState();
        // Requires a state entry, its Installed flag, and a recorded root equal to the current
        // client root.
        if (!state.Packs.TryGetValue(id, out var pack) || !pack.Installed || !SameRoot(pack.ClientRoot))
        {
            return false;
        }
        // Also checks that the pack's texture folder exists and every file recorded as done still
        // exists; sizes and hashes are not rechecked here.
        var root = _clientRoot();
        return Directory.Exists(Path.Combine(root, CheminLocal(AllowedPrefix + id)))
            && pack.Done.Keys.All(relative => File.Exists(Path.Combine(root, CheminLocal(relative))));
    }

    /// <summary>
    /// A size last seen in a manifest wins; otherwise the nominal figure is used, or 0 for ids with
    /// neither, such as 1x.
    /// </summary>
    public long SizeOf(string id)
    {
        if (ReadState().Sizes.TryGetValue(id, out var size) && size > 0)
        {
            return size;
        }
        return NominalBytes.GetValueOrDefault(id);
    }

    public async Task<IReadOnlyDictionary<string, long>> LoadAvailableAsync(CancellationToken cancellationToken)
    {
        if (!IsConfigured)
        {
            return new Dictionary<string, long>();
        }
        using var http = new HttpDownloader("MiroroLauncher-HdPack", _config.Update.DownloadTimeoutSeconds);
        var manifest = await LoadManifestAsync(http, cancellationToken);
        // Each pack's size is the sum of its file sizes; the dictionary is case-insensitive, and
        // PacksOf has already rejected duplicate ids.
        var sizes = PacksOf(manifest).ToDictionary(p => p.Id, p => p.Files.Sum(f => f.Size), StringComparer.OrdinalIgnoreCase);
        var state = ReadState();
        // The sizes are saved so later SizeOf calls can report them without fetching the manifest.
        foreach (var size in sizes)
        {
            state.Sizes[size.Key] = size.Value;
        }
        WriteState(state);
        return sizes;
    }

    /// <summary>Legacy v1 manifests (a flat file list) are read as the 2x pack.</summary>
    private static List<PackEntry> PacksOf(PackManifest manifest)
    {
        // Null entries, entries without files, unknown ids and 1x are dropped; IsKnown matches
        // exactly, so an id written as "2X" is dropped too.
        var packs = (manifest.Packs ?? []).Where(p => p is not null && p.Files is not null && IsKnown(p.Id) && p.Id != Standard).ToList();
        // The legacy flat list is used only when no valid pack survived the filter.
        if (packs.Count == 0 && manifest.Files is { Count: > 0 })
        {
            packs.Add(new PackEntry { Id = "2x", Name = manifest.Name, Files = manifest.Files });
        }
        // Duplicate ids reject the whole manifest instead of picking one.
        if (packs.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != packs.Count)
        {
            throw new InvalidOperationException("hd_pack_duplicate");
        }
        return packs;
    }

    /// <summary>
    /// Returns the final progress, or throws an InvalidOperationException whose message is a short
    /// error code; safe to call again after an interruption.
    /// </summary>
    public async Task<Progress> InstallAsync(string id, IProgress<Progress> progress, CancellationToken cancellationToken)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("hd_pack_not_configured");
        }
        if (!IsKnown(id) || id == Standard)
        {
            throw new InvalidOperationException("hd_pack_unknown");
        }
        // Normalized to a full path so it matches what SameRoot later compares against.
        var clientRoot = Path.GetFullPath(_clientRoot());
        if (!Directory.Exists(clientRoot))
        {
            throw new InvalidOperationException("client_missing");
        }

        using var http = new HttpDownloader("MiroroLauncher-HdPack", _config.Update.DownloadTimeoutSeconds);
        var manifest = await LoadManifestAsync(http, cancellationToken);
        // The id lookup here is case-insensitive, but PacksOf has kept only exact known ids.
        var pack = PacksOf(manifest).FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("hd_pack_unavailable");
        // The validated copy carries normalized paths and lowercase hashes, and every step below
        // uses it.
        var files = Validate(pack.Files!, id);
        var total = files.Sum(f => f.Size);
        _log($"HD-PACK manifest pack={id} name={pack.Name} version={manifest.Version} files={files.Count} bytes={total} source={(IsHttp ? "http" : "local")}");

        var document = ReadState();
        document.Sizes[id] = total;
        // Earlier progress is reused only if both the manifest version and the client root match;
        // a fresh state has no Done records, so existing files must be rehashed.
        if (!document.Packs.TryGetValue(id, out var state) || state.Version != manifest.Version || !SameRoot(state.ClientRoot))
        {
            state = new PackState { Version = manifest.Version, ClientRoot = clientRoot };
        }
        document.Packs[id] = state;
        // Cleared before any work and set true only after every file is in place; state is first
        // saved inside the loop when a file is moved.
        state.Installed = false;
        // Runs before the loop, so a short disk fails before anything is downloaded.
        EnsureDiskSpace(clientRoot, files);

        long doneBytes = 0;
        var doneFiles = 0;
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Path.Combine(clientRoot, CheminLocal(file.Path));
            // True when Done already holds this file's expected hash, letting a file of matching
            // size skip rehashing.
            var recorded = state.Done.TryGetValue(file.Path, out var hash) && hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
            // Example: a 10 MB target of 10 MB with a matching Done hash counts as done without
            // being read; with no such record the same file is hashed with SHA-256 first.
            if (File.Exists(target) && new FileInfo(target).Length == file.Size
                && (recorded || (await Hashing.Sha256FileAsync(target, cancellationToken)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)))
            {
                state.Done[file.Path] = file.Sha256;
                doneBytes += file.Size;
                // Skipped files report progress but do not save state; it is saved at the next
                // moved file or at the end.
                progress.Report(new Progress(doneBytes, total, ++doneFiles, files.Count, 0));
                continue;
            }

            // Mirrors the manifest path under the staging root, without the macOS remapping that
            // applies to targets.
            var staging = Path.Combine(StagingRoot, file.Path.Replace('/', Path.DirectorySeparatorChar));
            // The byte offset is what has completed so far; the file count is read through the
            // lambda whenever a report is made.
            var child = new FileProgress(progress, doneBytes, total, () => doneFiles, files.Count);
            if (IsHttp)
            {
                // Given the expected size and hash; at least one attempt is made even if the retry
                // count is configured as 0.
                await ObjectDownload.DownloadToFileAsync(http, UrlOf(file.Path), file.Size, file.Sha256, staging, Math.Max(1, _config.Update.RetryCount), child, cancellationToken);
            }
            else
            {
                // The local source mirrors the manifest layout under the source folder.
                await CopyVerifiedAsync(Path.Combine(Source, file.Path.Replace('/', Path.DirectorySeparatorChar)), staging, file, child, cancellationToken);
            }
            // The directory is created first because a pack can add folders the client lacks;
            // overwrite replaces any stale or partial target.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(staging, target, overwrite: true);
            // Recording and saving after each moved file lets an interrupted install resume from
            // this point.
            state.Done[file.Path] = file.Sha256;
            doneBytes += file.Size;
            doneFiles++;
            WriteState(document);
            progress.Report(new Progress(doneBytes, total, doneFiles, files.Count, 0));
        }

        state.Installed = true;
        state.Bytes = total;
        WriteState(document);
        try
        {
            // Cleanup failures are ignored because the pack is already recorded as installed.
            if (Directory.Exists(StagingRoot) && !Directory.EnumerateFiles(StagingRoot, "*", SearchOption.AllDirectories).Any())
            {
                Directory.Delete(StagingRoot, true);
            }
        }
        catch (Exception)
        {
        }
        _log($"HD-PACK installed pack={id} version={manifest.Version} files={files.Count} bytes={total}");
        // Reports everything complete, with no transfer rate.
        return new Progress(total, total, files.Count, files.Count, 0);
    }

    /// <summary>
    /// Counts files that are absent or have the wrong size; hashes are not checked. Example: files
    /// of 100, 200 and 300 MB with only the first present give missing 500 MB and largest 300 MB.
    /// The client drive then needs 700 MB free, and a staging folder on another drive needs 500 MB.
    /// </summary>
    private void EnsureDiskSpace(string clientRoot, List<PackFile> files)
    {
        long missing = 0;
        long largest = 0;
        foreach (var file in files)
        {
            var target = Path.Combine(clientRoot, CheminLocal(file.Path));
            if (!File.Exists(target) || new FileInfo(target).Length != file.Size)
            {
                missing += file.Size;
                largest = Math.Max(largest, file.Size);
            }
        }
        if (missing == 0)
        {
            return;
        }
        try
        {
            var clientDrive = Path.GetPathRoot(Path.GetFullPath(clientRoot)) ?? "";
            var stagingDrive = Path.GetPathRoot(Path.GetFullPath(StagingRoot)) ?? "";
            // On one drive, staged files are moved within it, so only the client drive check
            // applies.
            var sameDrive = string.Equals(clientDrive, stagingDrive, StringComparison.OrdinalIgnoreCase);
            var freeClient = new DriveInfo(clientDrive).AvailableFreeSpace;
            var required = missing + 200L * 1024 * 1024;
            if (freeClient < required)
            {
                // The last argument is the shortfall in bytes, as invariant text.
                throw new UpdateException(UpdateErrorKind.InsufficientDiskSpace, "hd_pack_disk_full", null, (required - freeClient).ToString(CultureInfo.InvariantCulture));
            }
            if (!sameDrive)
            {
                var freeStaging = new DriveInfo(stagingDrive).AvailableFreeSpace;
                if (freeStaging < largest + 200L * 1024 * 1024)
                {
                    throw new UpdateException(UpdateErrorKind.InsufficientDiskSpace, "hd_pack_disk_full", null, (largest + 200L * 1024 * 1024 - freeStaging).ToString(CultureInfo.InvariantCulture));
                }
            }
        }
        catch (UpdateException)
        {
            // A real shortfall aborts the install; any other failure, such as an unreadable drive,
            // only skips the check.
            throw;
        }
        catch (Exception exception)
        {
            _log($"HD-PACK disk check skipped {exception.GetType().Name}");
        }
    }

    private async Task<PackManifest> LoadManifestAsync(HttpDownloader http, CancellationToken cancellationToken)
    {
        byte[] body;
        if (IsHttp)
        {
            // Over HTTP, both the manifest and its detached signature must return 200, and the
            // body is checked against the configured public key before it is parsed.
            var fetched = await http.FetchAsync(UrlOf(ManifestName), null, cancellationToken);
            if (fetched.Status != HttpStatusCode.OK)
            {
                throw new InvalidOperationException("hd_pack_manifest_http_" + (int)fetched.Status);
            }
            body = fetched.Body;
            var signature = await http.FetchAsync(UrlOf("pack-hd.json.sig"), null, cancellationToken);
            if (signature.Status != HttpStatusCode.OK)
            {
                throw new InvalidOperationException("hd_pack_signature_http_" + (int)signature.Status);
            }
            ManifestSigning.EnsureTrusted(body, Encoding.ASCII.GetString(signature.Body), _config.Cdn.ManifestPublicKey);
        }
        else
        {
            var path = Path.Combine(Source, ManifestName);
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("hd_pack_manifest_missing");
            }
            body = await File.ReadAllBytesAsync(path, cancellationToken);
        }
        // Applies to both sources: empty bodies and bodies over 64 MiB are refused before
        // deserialization.
        if (body.Length is > 64 * 1024 * 1024 or 0)
        {
            throw new InvalidOperationException("hd_pack_manifest_size");
        }
        // Property names match case-insensitively; a JSON null yields the invalid-manifest error.
        return JsonSerializer.Deserialize<PackManifest>(body, JsonRead)
            ?? throw new InvalidOperationException("hd_pack_manifest_invalid");
    }

    /// <summary>
    /// Returns a normalized copy and throws on the first bad entry, so one bad entry rejects the
    /// whole pack; between 1 and 200000 entries are accepted.
    /// </summary>
    internal static List<PackFile> Validate(List<PackFile> entries, string id)
    {
        if (entries is null || entries.Count == 0 || entries.Count > 200000)
        {
            throw new InvalidOperationException("hd_pack_manifest_empty");
        }
        var prefix = AllowedPrefix + id + "/";
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<PackFile>(entries.Count);
        foreach (var entry in entries)
        {
            // Normalization comes before the checks, and the normalized path is what gets stored.
            var path = (entry.Path ?? "").Replace('\\', '/').Trim();
            // Refuses empty, overlong, rooted or colon-bearing paths, doubled slashes, dot
            // segments, and anything outside this pack's folder. For example, a 2x path containing
            // ".." is refused, and a 4x path listed in the 2x pack fails the prefix check.
            if (path.Length == 0 || path.Length > 400 || path.StartsWith('/') || path.Contains(':') || path.Contains("//")
                || path.Split('/').Any(part => part is "" or "." or "..") || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("hd_pack_path_refused");
            }
            // The hash must be exactly 64 hex digits.
            if (entry.Size < 0 || entry.Sha256 is null || entry.Sha256.Length != 64 || !entry.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidOperationException("hd_pack_entry_invalid");
            }
            // Duplicates are compared case-insensitively after normalization.
            if (!seen.Add(path))
            {
                throw new InvalidOperationException("hd_pack_path_duplicate");
            }
            result.Add(new PackFile { Path = path, Size = entry.Size, Sha256 = entry.Sha256.ToLowerInvariant() });
        }
        return result;
    }

    /// <summary>
    /// Each segment is escaped separately so slashes stay separators; for example, "a b/c.png" is
    /// appended as "a%20b/c.png" after a single slash.
    /// </summary>
    private string UrlOf(string relative) => Source.TrimEnd('/') + "/" + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// Hashes while copying, so the source is read only once.
    /// </summary>
    private static async Task CopyVerifiedAsync(string source, string staging, PackFile file, IUpdateProgress progress, CancellationToken cancellationToken)
    {
        if (!File.Exists(source))
        {
            throw new InvalidOperationException("hd_pack_file_missing");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(staging)!);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var input = Hashing.OpenRead(source);
        await using var output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous);
        var buffer = new byte[1024 * 1024];
        long copied = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copied += read;
            // Progress is reported per chunk of up to 1 MiB, with no transfer rate.
            progress.Bytes(copied, file.Size, 0);
        }
        // Closing the file here flushes it, so the length check sees the final size and the file
        // can be deleted on a mismatch.
        await output.DisposeAsync();
        var actual = Hashing.ToHex(hash.GetHashAndReset());
        // On a mismatch, only the staged copy is removed; the client target is not touched.
        if (new FileInfo(staging).Length != file.Size || !actual.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(staging);
            throw new InvalidOperationException("hd_pack_file_corrupt");
        }
    }

    private bool SameRoot(string recorded)
    {
        try
        {
            // Trailing separators and letter case are ignored; any path error counts as a
            // different root.
            return string.Equals(Path.GetFullPath(recorded).TrimEnd('\\', '/'), Path.GetFullPath(_clientRoot()).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // v1 state file read as packs.2x, so an existing install stays installed with no download.
    private StateDocument ReadState()
    {
        StateDocument? document = null;
        try
        {
            // A missing, unreadable or malformed state file yields a fresh empty state.
            if (File.Exists(StateFile))
            {
                document = JsonSerializer.Deserialize<StateDocument>(File.ReadAllText(StateFile), JsonRead);
            }
        }
        catch (Exception)
        {
        }
        document ??= new StateDocument();
        // Rebuilt with case-insensitive comparers; null maps from the JSON become empty ones.
        document.Packs = new Dictionary<string, PackState>(document.Packs ?? [], StringComparer.OrdinalIgnoreCase);
        document.Sizes = new Dictionary<string, long>(document.Sizes ?? [], StringComparer.OrdinalIgnoreCase);
        // Migration is skipped once a 2x entry exists.
        if (!document.Packs.ContainsKey("2x") && (document.Installed || document.Done?.Count > 0))
        {
            document.Packs["2x"] = new PackState
            {
                Version = document.Version,
                Installed = document.Installed,
                Bytes = document.Bytes,
                ClientRoot = document.ClientRoot,
                Done = document.Done ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            };
        }
        // Legacy top-level fields are reset, so saved state carries data only in the per-pack
        // entries.
        document.Version = "";
        document.Installed = false;
        document.Bytes = 0;
        document.ClientRoot = "";
        document.Done = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return document;
    }

    /// <summary>
    /// Writing a temporary file and moving it over replaces the state file whole.
    /// </summary>
    private void WriteState(StateDocument state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        var tmp = StateFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonWrite));
        File.Move(tmp, StateFile, overwrite: true);
    }

    private static readonly JsonSerializerOptions JsonRead = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions JsonWrite = new() { WriteIndented = true };

    /// <summary>
    /// Either Packs or the legacy flat Files list is used; PacksOf decides which.
    /// </summary>
    public sealed class PackManifest
    {
        public string Name { get; set; } = "";

        public string Version { get; set; } = "";

        /// <summary>Legacy v1 flat list == the 2x pack.</summary>
        public List<PackFile> Files { get; set; } = [];

        public List<PackEntry> Packs { get; set; } = [];
    }

    public sealed class PackEntry
    {
        public string Id { get; set; } = "";

        public string Name { get; set; } = "";

        public long Size { get; set; }

        public List<PackFile> Files { get; set; } = [];
    }

    public sealed class PackFile
    {
        public string Path { get; set; } = "";

        public long Size { get; set; }

        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Per-pack progress; Done maps each manifest path to the hash verified for it on disk.
    /// </summary>
    private class PackState
    {
        public string Version { get; set; } = "";

        public bool Installed { get; set; }

        public long Bytes { get; set; }

        public string ClientRoot { get; set; } = "";

        public Dictionary<string, string> Done { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Inherits PackState so a legacy file's top-level fields deserialize into the base properties,
    /// ready for migration.
    /// </summary>
    private sealed class StateDocument : PackState
    {
        public Dictionary<string, PackState> Packs { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Total bytes per pack id, as last seen in a manifest.
        /// </summary>
        public Dictionary<string, long> Sizes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed record Progress(long DoneBytes, long TotalBytes, int DoneFiles, int TotalFiles, long BytesPerSecond);

    /// <summary>
    /// Adapts per-file transfer callbacks to pack-wide progress; only Bytes is forwarded, and the
    /// other callbacks are ignored.
    /// </summary>
    private sealed class FileProgress : IUpdateProgress
    {
        private readonly IProgress<Progress> _target;
        private readonly long _before;
        private readonly long _total;
        private readonly Func<int> _doneFiles;
        private readonly int _totalFiles;

        public FileProgress(IProgress<Progress> target, long before, long total, Func<int> doneFiles, int totalFiles)
        {
            _target = target;
            _before = before;
            _total = total;
            _doneFiles = doneFiles;
            _totalFiles = totalFiles;
        }

        public void Stage(UpdateStage stage)
        {
        }

        public void StageProgress(double percent)
        {
        }

        public void Bytes(long current, long total, long bytesPerSecond)
        {
            // Example: with 300 MB done before this file and 40 MB of it transferred, this reports
            // 340 MB of the pack total.
            _target.Report(new Progress(_before + current, _total, _doneFiles(), _totalFiles, bytesPerSecond));
        }

        public void Detail(string text)
        {
        }

        public void Activity()
        {
        }

        public void Log(string message)
        {
        }
    }
}
