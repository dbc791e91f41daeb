using System.Collections.Concurrent;

namespace Torlania;

/// <summary>
/// A text log that rolls to a new dated file at midnight, or when a file
/// gets big, and keeps only a week of them. Writes happen on their own
/// thread - a slow drive needs to stall it, never the tick or the setup
/// that called it.
///
/// Disk use is bounded however long a flight takes: never more than the size
/// cap x (a few files) + a week.
/// </summary>
public sealed class LogFile : IDisposable
{
    public const long DefaultMaxBytes = 5L * 1024 * 1024;
    public const int DefaultKeepDays = 7;

    private readonly string folder, name;
    private readonly long maxBytes;
    private readonly int keepDays;
    private readonly Func<DateTime> now;
    private readonly object gate = new();
    /// <summary>
    /// Unbounded, so Add never waits on the writer thread.
    /// </summary>
    private readonly BlockingCollection<string> queue = new();
    private readonly Thread writer;
    private StreamWriter? stream;
    private DateTime day;
    private string current;
    private bool enabled = true;

    public LogFile(string folder, string name, long maxBytes = DefaultMaxBytes, int keepDays = DefaultKeepDays, Func<DateTime>? now = null)
    {
        this.folder = folder;
        this.name = name;
        this.maxBytes = maxBytes;
        this.keepDays = keepDays;
        this.now = now ?? (() => DateTime.Now);
        current = PathFor(this.now().Date, 0);
        // Old files are pruned only here, once per instance. A failure just leaves them in place.
        try { CleanUp(); } catch { }

        writer = new Thread(Drain) { IsBackground = true, Name = name + " log" };
        writer.Start();
    }

    /// <summary>The file the next line goes into (this changes at midnight).</summary>
    public string CurrentPath { get { lock (gate) return current; } }
    public string Folder => folder;

    /// <summary>Turns logging off (closing the file) or back on.</summary>
    public bool Enabled { get { lock (gate) return enabled; } set { lock (gate) { enabled = value; if (!value) Close(); } } }

    /// <summary>Queues a line. Never blocks, never throws.</summary>
    public void Write(string text)
    {
        // Lines already queued when logging is turned off are dropped by Drain's own check, not
        // written later.
        if (!Enabled) return;
        try { queue.Add(Stamp(text)); }
        catch (InvalidOperationException) { }   // Dispose got there first
    }

    /// <summary>
    /// Writes straight to disk from this thread, for the one or two lines a
    /// crash can't reach - the unhandled-exception handler writing what just
    /// killed us.
    /// </summary>
    public void WriteNow(string text)
    {
        lock (gate)
        {
            if (!enabled) return;
            Append(Stamp(text));
            Flush();
        }
    }

    /// <summary>
    /// The stamp takes the time of queueing, not of writing, so lines keep the order and times of
    /// their calls.
    /// </summary>
    private string Stamp(string text) => $"{now():yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}";

    private void Drain()
    {
        // This loop ends only after Dispose calls CompleteAdding and the queue is empty.
        foreach (var line in queue.GetConsumingEnumerable())
        {
            lock (gate)
            {
                if (!enabled) continue;
                Append(line);

                // A batch, not every line on its own.
                if (queue.Count == 0) Flush();
            }
        }
    }

    private void Append(string line)
    {
        try
        {
            var today = now().Date;
            // Size is checked before each write, so a file can end up over the cap by one line.
            if (stream == null || today != day || stream.BaseStream.Length >= maxBytes) Open(today);
            stream!.Write(line);
        }
        catch
        {
            Close();   // a log that can't be written to mustn't take the app down with it
        }
    }

    private void Open(DateTime today)
    {
        Close();
        Directory.CreateDirectory(folder);
        day = today;

        // A file already over the cap gets a numbered sibling instead.
        for (int part = 0; ; part++)
        {
            var path = PathFor(today, part);
            if (!File.Exists(path) || new FileInfo(path).Length < maxBytes)
            {
                current = path;
                // The shared read and delete access let Zip copy and CleanUp delete a file while
                // it is open here.
                stream = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), new System.Text.UTF8Encoding(false));
                return;
            }
        }
    }

    private void Flush() { try { stream?.Flush(); } catch { Close(); } }
    private void Close() { try { stream?.Dispose(); } catch { } stream = null; }

    private string PathFor(DateTime d, int part) => Path.Combine(folder,
        part == 0 ? $"{name}-{d:yyyy-MM-dd}.log" : $"{name}-{d:yyyy-MM-dd}.{part}.log");

    /// <summary>
    /// Deletes anything of ours last written before the kept days.
    /// </summary>
    public void CleanUp()
    {
        if (!Directory.Exists(folder)) return;
        // With keepDays 7, the cutoff is midnight six days back. A file last written before that
        // goes.
        var cutoff = now().Date.AddDays(-(keepDays - 1));   // so keepDays includes today
        // The undated name.log is pruned by the same age rule.
        foreach (var path in Files(folder, name).Append(Path.Combine(folder, name + ".log")))
            try { if (File.Exists(path) && File.GetLastWriteTime(path) < cutoff) File.Delete(path); } catch { }
    }

    /// <summary>Every one of a log's dated files, oldest first.</summary>
    public static IEnumerable<string> Files(string folder, string name)
        => !Directory.Exists(folder) ? Enumerable.Empty<string>()
         : Directory.EnumerateFiles(folder, name + "-*.log").OrderBy(File.GetLastWriteTime);

    /// <summary>Bundles every log file in a folder into one .zip, for a bug report.</summary>
    public static void Zip(string folder, string zipPath)
    {
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create);
        foreach (var path in Directory.EnumerateFiles(folder, "*.log"))
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = zip.CreateEntry(Path.GetFileName(path)).Open())
                src.CopyTo(dst);
    }

    public void Dispose()
    {
        queue.CompleteAdding();
        // The wait is bounded. Lines still queued after two seconds may never reach the file.
        writer.Join(2000);
        lock (gate) Close();
    }
}
