using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Torlania;

/// <summary>
/// An update as described by the version.json next to its ZIP. The hash of the ZIP is checked before any of it is
/// installed.
/// </summary>
public sealed record HubUpdate(Version Version, string ZipUrl, string Sha256, string NotesUrl, string Summary);

/// <summary>
/// A Total of 0 means the size is unknown: Fraction stays 0 and Left null.
/// </summary>
public readonly record struct DownloadProgress(long Done, long Total, double BytesPerSecond)
{
    public double Fraction => Total > 0 ? (double)Done / Total : 0;

    /// <summary>
    /// How much is left at the speed seen recently, null while that isn't known.
    /// </summary>
    public TimeSpan? Left => Total > 0 && BytesPerSecond > 0 ? TimeSpan.FromSeconds((Total - Done) / BytesPerSecond) : null;

    public string Text
    {
        get
        {
            string s = Total > 0 ? $"{Mb(Done)} of {Mb(Total)} MB" : $"{Mb(Done)} MB";
            if (BytesPerSecond > 0)
                s += $" · {Mb(BytesPerSecond)} MB/s";
            // Under a minute it's rounded up and at least 1, so 0.2 s shows "1 s left"; 125 s
            // shows "2 min 5 s left".
            if (Left is { } left)
                s += left.TotalSeconds < 60
                    ? $" · {Math.Max(1, (int)Math.Ceiling(left.TotalSeconds))} s left"
                    : $" · {(int)left.TotalMinutes} min {left.Seconds} s left";
            return s;
        }
    }

    internal static string Mb(double b) => (b / 1_000_000).ToString("0.0", CultureInfo.InvariantCulture); // downloads are measured in megabytes (10^6), not mebibytes (2^20)
}

/// <summary>Download speed over the last few seconds.</summary>
internal sealed class SpeedMeter
{
    private readonly Queue<(DateTime At, long Bytes)> samples = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private long inWindow;

    public void Add(long bytes)
    {
        var now = DateTime.UtcNow;
        samples.Enqueue((now, bytes));
        inWindow += bytes;
        // At least one sample always stays, so Peek has an oldest one to measure from.
        while (samples.Count > 1 && now - samples.Peek().At > TimeSpan.FromSeconds(5))
            inWindow -= samples.Dequeue().Bytes;
    }

    public double BytesPerSecond
    {
        get
        {
            if (samples.Count < 2 || clock.Elapsed < TimeSpan.FromSeconds(0.5))
                return 0; // too early to be sure, and the Left would tell nonsense about it
            double s = (DateTime.UtcNow - samples.Peek().At).TotalSeconds; // averaged over the time itself,
            // The oldest sample's bytes arrived before the window starts, so they're left out:
            // samples of 100 bytes at 0, 1 and 2 s give 200 / 2 = 100 B/s.
            return s > 0 ? (inWindow - samples.Peek().Bytes) / s : 0;      // not over the number of deliveries
        }
    }
}

public static class HubUpdates
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>Returns null when the file doesn't describe a usable update.</summary>
    public static HubUpdate? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!Version.TryParse(Field("version"), out var version))
                return null;

            var url = Field("url");
            var sha = Field("sha256")?.Trim().ToLowerInvariant();
            // No HTTPS URL or no hash of the ZIP: it won't be installed if it can't be checked.
            if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var download) || download.Scheme != Uri.UriSchemeHttps)
                return null;
            // 64 hex digits are the 32 bytes of a SHA-256.
            if (sha is null || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
                return null;

            var notes = Field("notes");
            if (notes is not null && (!Uri.TryCreate(notes, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps))
                notes = null; // a page that won't open isn't an excuse not to know the update exists

            return new HubUpdate(version, url, sha, notes, Field("summary"));

            string? Field(string name)
                => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Newer by more than the revision: 1.0.0.0 and 1.0.0 don't start a loop, even if numerically different.</summary>
    public static bool IsNewer(HubUpdate update, Version current)
        => Normal(update.Version) > Normal(current);

    private static Version Normal(Version v) => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));

    public static async Task<HubUpdate?> CheckAsync(string url, Version current, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return null;
        // Network and HTTP status errors aren't caught here and reach the caller; only content
        // that isn't a usable update gives null.
        var update = Parse(await http.GetStringAsync(u, ct));
        return update != null && IsNewer(update, current) ? update : null;
    }

    public static Task<string> DownloadAsync(HubUpdate update, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
        => DownloadAsync(http, update, Path.GetTempPath(), progress, ct);

    /// <summary>
    /// The ZIP, to a temporary folder, resuming it where it had stopped, and verifying the hash afterwards.
    /// A partial download left behind is kept: the next time it starts back where it went, instead of from the start.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient client, HubUpdate update, string dir, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default, int retries = 4, TimeSpan? stall = null, Func<int, TimeSpan>? backoff = null)
    {
        // The version is in the name, so a part of another version is never resumed.
        var path = Path.Combine(dir, $"BririVik-{update.Version}.zip");
        var part = path + ".part";
        var meter = new SpeedMeter();
        // The size of a part left behind is where the Range request starts.
        var done = File.Exists(part) ? new FileInfo(part).Length : 0L;
        var total = 0L;
        var lastReport = DateTime.MinValue;

        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, update.ZipUrl);
                if (done > 0)
                    request.Headers.Range = new(done, null);
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

                if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && done > 0)
                {
                    File.Delete(part); // longer than the file now: starting over
                    done = 0;
                    // IOException is retryable, so the next attempt starts from zero, if any
                    // attempts remain.
                    throw new IOException("The part kept doesn't fit the file");
                }
                response.EnsureSuccessStatusCode();

                // A 200 to a Range request means the server ignored it: the part is overwritten
                // from the start.
                bool append = done > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                if (!append) // the server sent the whole file
                    done = 0;
                // On a 206, Content-Length is only the rest, while Content-Range carries the whole
                // size: 4 MB kept of a 10 MB file gives 6 MB and 10 MB. 0 means unknown, which
                // also turns off the early-close check below.
                total = append ? response.Content.Headers.ContentRange?.Length ?? 0 : response.Content.Headers.ContentLength ?? 0;

                await using var src = await response.Content.ReadAsStreamAsync(ct);
                await using var dst = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);

                var buf = new byte[81920];
                while (true)
                {
                    int n;
                    // A fresh source for each read, so the stall clock measures silence between
                    // reads, not the length of the whole download.
                    using var quiet = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    quiet.CancelAfter(stall ?? TimeSpan.FromSeconds(30));
                    try
                    {
                        n = await src.ReadAsync(buf, quiet.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) // it was the clock, not the caller
                    {
                        throw new IOException("The download stalled");
                    }
                    if (n == 0) break;
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    meter.Add(n);
                    Report();
                }

                if (total > 0 && done < total) // the connection closed before the end, without an error
                    throw new IOException("The connection closed before the end");
                break;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && attempt < retries && Retryable(ex))
            {
                // Default waits are 2, 4, 8 and 16 s; with 4 retries that's 5 attempts in all.
                // Cancelling during the wait ends it at once.
                await Task.Delay(backoff?.Invoke(attempt) ?? TimeSpan.FromSeconds(2 << attempt), ct);
            }
        }
        // Bypasses the 250 ms throttle so the final count is always reported.
        Report(now: true);

        // the whole file, before it's hashed and installed
        File.Move(part, path, overwrite: true);
        // On a mismatch the file is deleted, so a bad file is neither installed nor resumed from.
        if (!Matches(path, update.Sha256))
        {
            File.Delete(path);
            throw new InvalidDataException("The download doesn't match its SHA-256: not installed.");
        }
        return path;

        void Report(bool now = false)
        {
            // At most about four reports a second, instead of one per buffer.
            if (progress is null || !now && DateTime.UtcNow - lastReport < TimeSpan.FromMilliseconds(250))
                return;
            lastReport = DateTime.UtcNow;
            progress.Report(new DownloadProgress(done, total, meter.BytesPerSecond));
        }
    }

    /// <summary>Errors that may go away: the connection or the server, not the request itself.</summary>
    private static bool Retryable(Exception e)
        => e is HttpRequestException { StatusCode: null or >= System.Net.HttpStatusCode.InternalServerError }
           or IOException
           or TaskCanceledException; // HttpClient's clock, distinct from the one that asked to stop

    public static bool Matches(string path, string sha256)
    {
        using var f = File.OpenRead(path);
        // ToHexString gives uppercase, hence the case-insensitive comparison.
        return Convert.ToHexString(SHA256.HashData(f)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The ZIP into dir; what's in the ZIP isn't trusted as paths.
    /// Everything or nothing: without this, a failure in the middle leaves a Hub with a missing DLL.
    /// A file already there is renamed aside to .old, not deleted.
    /// </summary>
    public static List<string> Install(string zipPath, string dir)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var entries = archive.Entries.Where(e => e.Name.Length > 0).ToList(); // entries ending in '/' are folders
        if (entries.Count == 0)
            throw new InvalidDataException("The update is empty.");

        // Backslashes become '/' so entries written with either separator split the same.
        // "Hub/a.dll" and "Hub/lib/b.dll" lose "Hub/"; a single file at the top level keeps every
        // path as it is.
        var segments = entries.Select(e => e.FullName.Replace('\\', '/').Split('/')).ToList();
        // A single top folder holding everything is dropped: its contents go straight into dir.
        int strip = segments.All(p => p.Length > 1) && segments.Select(p => p[0]).Distinct().Count() == 1 ? 1 : 0;

        var root = Path.GetFullPath(dir); // GetFullPath resolves . and .., so the check below sees the real place
        var written = new List<string>();
        var renamed = new List<string>(); // files moved aside to .old: put back if it fails
        try
        {
            foreach (var (entry, parts) in entries.Zip(segments))
            {
                var rest = string.Join("/", parts.Skip(strip));
                var full = Path.GetFullPath(Path.Combine(root, Path.Combine(rest.Split('/'))));
                // The separator is added so a sibling folder whose name merely begins with dir's
                // name doesn't pass as inside it.
                if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The update has a file outside its folder: " + entry.FullName);

                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                // Windows lets a running executable be renamed though not deleted: moved aside, recorded to undo.
                if (File.Exists(full))
                {
                    var old = full + ".old";
                    // File.Move without overwrite throws when the target exists.
                    if (File.Exists(old))
                        File.Delete(old);
                    File.Move(full, old);
                    renamed.Add(full);
                }
                written.Add(full); // before extracting, so a file broken off midway is removed too
                entry.ExtractToFile(full);
            }
        }
        catch
        {
            // The new files go first: moving .old back onto a name that's still taken would fail.
            foreach (var f in written)
                try { File.Delete(f); } catch { }
            foreach (var f in renamed)
                try { File.Move(f + ".old", f); } catch { }
            throw;
        }
        return written;
    }

    /// <summary>
    /// What to start after the update: an exe of the new ZIP in the same folder as the current one, when its name
    /// differs; the current one is then moved aside. Otherwise the current exe.
    /// </summary>
    public static string NextHub(IEnumerable<string> written, string currentExe)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(currentExe));
        var next = written.Select(Path.GetFullPath)
            .FirstOrDefault(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(Path.GetDirectoryName(f), dir, StringComparison.OrdinalIgnoreCase));
        // Only an exe directly in the current exe's folder counts; one in a subfolder is ignored.
        if (next is null || string.Equals(next, Path.GetFullPath(currentExe), StringComparison.OrdinalIgnoreCase))
            return currentExe;
        try
        {
            var old = currentExe + ".old";
            if (File.Exists(old))
                File.Delete(old);
            // A failure to move it aside is ignored: the new exe is still returned to start.
            File.Move(currentExe, old);
        }
        catch { }
        return next;
    }

    /// <summary>
    /// The .old files left behind by the installer: a running executable can't be deleted until it has ended.
    /// Called by the new version when it starts, which is when nothing remains to wait for.
    /// </summary>
    public static void CleanUp(string dir)
    {
        // A file that can't be deleted yet stays and is tried again at the next start.
        foreach (var f in Directory.EnumerateFiles(dir, "*.old", SearchOption.AllDirectories))
            try { File.Delete(f); } catch { }
    }
}
