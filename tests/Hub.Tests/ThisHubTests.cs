/*
 * Runs the hub's update, log and settings code against a local HTTPS server that serves whatever
 * Publish writes into the site folder, with each test given a fresh home by TestHome.
 * InitializeAsync starts that server and adds its certificate to the user's root store so update
 * checks can reach it over HTTPS; DisposeAsync takes the certificate out again before stopping the
 * server. The update tests chain CheckAsync, DownloadAsync, Install, NextHub and CleanUp in the
 * order a real update runs, while the log and settings tests read back the files LogFile and
 * AppSettings leave on disk.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Torlania;
using UpdateServerStub;
using Xunit;

namespace Hub.Tests;

/// The "This Hub" section's jobs in the core: updates (from the update server's stand-in in stubs/updateserver),
/// the log file and diagnostics, settings.json.
public sealed class ThisHubTests : IAsyncLifetime
{
    /// <summary>
    /// Keeps every progress report in arrival order; the lock guards the list because reports may
    /// come from whichever thread the download runs on.
    /// </summary>
    sealed class Reports : List<DownloadProgress>, IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress p) { lock (this) Add(p); }
    }

    string home = null!, site = null!;
    UpdateServer server = null!;

    public async Task InitializeAsync()
    {
        home = TestHome.Fresh();
        // ApplicationData is "" on Linux until its folder exists.
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!);
        // The server serves this folder, and Publish writes each release into it.
        site = Directory.CreateDirectory(Path.Combine(home, "site")).FullName;
        server = await UpdateServer.StartAsync(site);
        // Trust reads server.Certificate, so it can only run after the server has started.
        Trust(true);
    }

    /// <summary>
    /// Trust(false) comes first because it still needs the running server's certificate.
    /// </summary>
    public async Task DisposeAsync() { Trust(false); await server.DisposeAsync(); }

    // .NET on Linux trusts the CurrentUser Root store as well as the system's.
    void Trust(bool on)
    {
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        if (on) root.Add(server.Certificate); else root.Remove(server.Certificate);
    }

    /// A release on the server: the ZIP and stable.json describing it. Returns the file's address.
    string Publish(string version, byte[] zip, string? sha = null, string? url = null)
    {
        // stable.json is overwritten on each call, so a test can publish a bad release, check it,
        // then publish again at the same address; sha and url let it swap in a wrong hash or a
        // non-HTTPS file address.
        File.WriteAllBytes(Path.Combine(site, $"hub-{version}.zip"), zip);
        File.WriteAllText(Path.Combine(site, "stable.json"), JsonSerializer.Serialize(new
        {
            version, url = url ?? $"{server.Address}hub-{version}.zip",
            sha256 = sha ?? Convert.ToHexString(SHA256.HashData(zip)), summary = "fixes",
        }));
        return server.Address + "stable.json";
    }

    static byte[] Zip(params (string Name, byte[] Data)[] files)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and that dispose
        // writes the archive's directory, so ToArray has to come after the using block.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, data) in files)
                using (var e = z.CreateEntry(name).Open()) e.Write(data);
        return ms.ToArray();
    }

    [Fact]
    public async Task Check_OffersANewerVersion_NotTheSameOne()
    {
        var s = AppSettings.Load();
        s.UpdateUrl = Publish("2.5.0", Zip(("a.dll", [1])));
        Assert.Equal(new Version(2, 5, 0), (await HubUpdates.CheckAsync(s.UpdateAddress, new(2, 4, 9)))?.Version);
        Assert.Null(await HubUpdates.CheckAsync(s.UpdateAddress, new(2, 5, 0, 0)));
    }

    [Fact]
    public async Task Check_RefusesAFileWithoutHttpsZipOrFullHash_AndAPlainHttpAddress()
    {
        var zip = Zip(("a.dll", [1]));
        // Each case differs from a good release in one point: here the file address is plain HTTP.
        var at = Publish("2.5.0", zip, url: $"http://localhost:{server.Address.Port}/hub-2.5.0.zip");
        Assert.Null(await HubUpdates.CheckAsync(at, new(1, 0, 0)));
        // Same check address, now with a hash one hex digit short of the 64 a SHA-256 needs.
        Publish("2.5.0", zip, sha: new string('a', 63));
        Assert.Null(await HubUpdates.CheckAsync(at, new(1, 0, 0)));
        // A good release, but the check address itself is switched to http:.
        Publish("2.5.0", zip);
        Assert.Null(await HubUpdates.CheckAsync(at.Replace("https:", "http:"), new(1, 0, 0)));
        Assert.Equal(2, server.Seen.Count);   // the plain-HTTP address was not even asked
    }

    [Fact]
    public async Task Update_DownloadsWithProgress_InstallsIntoTheProgramFolder_StartsTheNextHub_CleansUp()
    {
        // Random bytes don't compress, so the zip stays just over 1,200,000 bytes and the final
        // progress text reads 1.2 MB.
        var dll = RandomNumberGenerator.GetBytes(1_200_000);
        // Both entries sit under a versioned top folder that Install strips, landing as
        // BririVik.exe and lib/a.dll right in the program folder.
        var zip = Zip(("BririVik-2.5.1/BririVik.exe", "new"u8.ToArray()), ("BririVik-2.5.1/lib/a.dll", dll));
        var s = AppSettings.Load();
        s.UpdateUrl = Publish("2.5.1", zip);
        var update = (await HubUpdates.CheckAsync(s.UpdateAddress, new(2, 5, 0)))!;
        var seen = new Reports();
        var path = await HubUpdates.DownloadAsync(update, seen);
        Assert.Equal((zip.Length, zip.Length), (seen[^1].Done, seen[^1].Total));
        Assert.StartsWith("1.2 of 1.2 MB", seen[^1].Text);

        var dir = Directory.CreateDirectory(Path.Combine(home, "program")).FullName;
        var exe = Path.Combine(dir, "BririVik.exe");
        File.WriteAllText(exe, "old");
        var written = HubUpdates.Install(path, dir);
        File.Delete(path);
        // The old executable is kept beside the new one as BririVik.exe.old.
        Assert.Equal(("new", "old"), (File.ReadAllText(exe), File.ReadAllText(exe + ".old")));
        Assert.Equal(dll, File.ReadAllBytes(Path.Combine(dir, "lib", "a.dll")));
        Assert.Equal(exe, HubUpdates.NextHub(written, exe));
        HubUpdates.CleanUp(dir);   // the next start, after --after-update
        // Only the new exe and lib/a.dll remain, so CleanUp removed the .old copy; the test
        // already deleted the download itself.
        Assert.Equal(2, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public async Task Update_RefusesAWrongHash_AndAZipThatLeavesItsFolderOrBreaksMidway_LeavingTheFolderAsItWas()
    {
        Publish("2.5.2", Zip(("a.dll", [2])));
        // A with-expression on the parsed release swaps in a hash the downloaded bytes can't
        // match.
        var update = HubUpdates.Parse(File.ReadAllText(Path.Combine(site, "stable.json")))! with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => HubUpdates.DownloadAsync(update));
        // A refused download leaves no file behind under its temp name.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "BririVik-2.5.2.zip")));

        var dir = Directory.CreateDirectory(Path.Combine(home, "program")).FullName;
        File.WriteAllBytes(Path.Combine(dir, "a.dll"), [1]);
        // Twenty thousand numbered lines make a.dll long enough that the archive's midpoint lies
        // inside its compressed data.
        var broken = Zip(("a.dll", System.Text.Encoding.ASCII.GetBytes(string.Join("\n", Enumerable.Range(0, 20000)))));
        broken[broken.Length / 2] = 0xFF;   // its compressed data breaks off once the file is begun
        // The first bad zip replaces a.dll before an entry that climbs out of the folder; each
        // must fail and leave a.dll as the single file, still holding [1].
        foreach (var bad in new[] { Zip(("a.dll", [2]), ("../evil.dll", [3])), broken })
        {
            File.WriteAllBytes(Path.Combine(home, "bad.zip"), bad);
            Assert.Throws<InvalidDataException>(() => HubUpdates.Install(Path.Combine(home, "bad.zip"), dir));
            Assert.Equal("a.dll", Path.GetFileName(Assert.Single(Directory.GetFiles(dir))));
            Assert.Equal([1], File.ReadAllBytes(Path.Combine(dir, "a.dll")));
        }
        // The ../ entry, resolved from home/program, would have landed in home.
        Assert.False(File.Exists(Path.Combine(home, "evil.dll")));
    }

    [Fact]
    public void Log_WritesWhileEnabled_ZipsTheFolder_DiagnosticsMaskAnEmail()
    {
        var s = AppSettings.Load();
        string path;
        using (var log = new LogFile(AppSettings.Folder, "BririVik") { Enabled = s.KeepLog })   // as App starts it
        {
            // The path is taken inside the block so the file can still be read after the log is
            // disposed.
            path = log.CurrentPath;
            log.Write("Linked to the Torlania account pilot@example.com");
            // Write returns before the line is on disk, hence the wait.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(path) && File.ReadAllText(path).Contains("Linked"), 5000));
            // While disabled, neither Write nor WriteNow may reach the file.
            log.Enabled = false;
            log.Write("two");
            log.WriteNow("three");
            log.Enabled = true;
            log.Write("four");
        }
        // "four" is read only after the using block, so disposing the log must have written it
        // out.
        var text = File.ReadAllText(path);
        Assert.Contains("four", text);
        Assert.DoesNotContain("two", text);
        Assert.DoesNotContain("three", text);

        var zip = Path.Combine(home, "logs.zip");
        // The settings folder holds only this one log, so the archive has a single entry with its
        // name.
        LogFile.Zip(AppSettings.Folder, zip);
        using (var z = ZipFile.OpenRead(zip))
            Assert.Equal(Path.GetFileName(path), Assert.Single(z.Entries).Name);

        // The log lines passed in carry the account email from above, which Diagnostics must mask.
        var diag = Support.Diagnostics("2.5.0", "Linux", "Demo", "Connected", "C172", [], true, File.ReadLines(path));
        Assert.Contains("Torlania account (email)", diag);
        Assert.DoesNotContain("pilot@", diag);
    }

    [Fact]
    public void Log_StartsANewFilePastItsSize_AndDeletesFilesOlderThanItsDays()
    {
        var dir = Directory.CreateDirectory(Path.Combine(home, "logs")).FullName;
        // Both names carry dates long past, yet only the file last written seven days ago is
        // deleted and the five-day one stays, so age comes from the write time and the limit lies
        // between five and seven days.
        var (stale, kept) = (Path.Combine(dir, "BririVik-2000-01-01.log"), Path.Combine(dir, "BririVik-2000-01-02.log"));
        File.WriteAllText(stale, "x");
        File.WriteAllText(kept, "x");
        File.SetLastWriteTime(stale, DateTime.Now.AddDays(-7));
        File.SetLastWriteTime(kept, DateTime.Now.AddDays(-5));
        // Sixty 50-character lines pass the 1000-byte limit, so today's log rolls over into a .1
        // file.
        using (var log = new LogFile(dir, "BririVik", maxBytes: 1000))
            for (int i = 0; i < 60; i++) log.Write(new string('x', 50));
        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(kept));
        Assert.True(File.Exists(Path.Combine(dir, $"BririVik-{DateTime.Now:yyyy-MM-dd}.1.log")));
    }

    [Fact]
    public void Settings_SavedLoadBack_AFileThatDoesNotReadIsKept_ProfileForByTitleThenEngineThenFallback()
    {
        var s = AppSettings.Load();
        // For creates a board's entry on first use; SER2, the second one, gets the default name GI
        // 275 #2.
        s.For("SER1").Brightness = 40;
        s.For("SER2");
        s.UpdateChannel = "beta";
        s.Save();
        var back = AppSettings.Load();
        Assert.Equal(("beta", 40, "GI 275 #2"), (back.UpdateChannel, back.For("SER1").Brightness, back.For("SER2").Name));
        Assert.Equal(s.ProfileRules.Count, back.ProfileRules.Count);
        // Dropping the quotes around beta makes the file invalid JSON.
        var broken = File.ReadAllText(AppSettings.FilePath).Replace("\"beta\"", "beta");   // one malformed value
        File.WriteAllText(AppSettings.FilePath, broken);
        // Load falls back to defaults, and the unreadable text is kept in settings.json.bad before
        // the file is written over.
        AppSettings.Load().Save();                               // starts clean, and writes over the file
        Assert.Equal(broken, File.ReadAllText(AppSettings.FilePath + ".bad"));
        // back was loaded before the file broke: a title match wins first, then the helicopter and
        // engine cases, and the glider falls to c172sp.
        Assert.Equal("r22", back.ProfileFor("Robinson R22 Beta II", 0, true));
        Assert.Equal("gen-heli", back.ProfileFor("Airbus H135", 5, true));
        Assert.Equal("gen-turboprop", back.ProfileFor("Beech King Air 350", 5, false, 2));
        Assert.Equal("c172sp", back.ProfileFor("ASK 21 glider", 2));
    }

    [Fact]
    public void Settings_ReadTheOlderFile_MergeNewRulesInFront_CopyTheEarlierFolderOnce()
    {
        // ApplicationData lies under XDG_CONFIG_HOME, which TestHome pointed into this test's
        // home.
        var data = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var older = Directory.CreateDirectory(Path.Combine(data, "GI275Hub")).FullName;
        File.WriteAllText(Path.Combine(older, "settings.json"),
            """{ "FallbackProfile": "pa28", "ProfileRules": [ { "Contains": "172", "Profile": "my172" } ] }""");
        var s = AppSettings.Load();
        Assert.Equal("pa28", s.FallbackProfile);
        // The rule count still matches the defaults and the first rule is the default r22, yet a
        // 172 title resolves to the file's my172.
        Assert.Equal(new AppSettings().ProfileRules.Count, s.ProfileRules.Count);
        Assert.Equal(("r22", "my172"), (s.ProfileRules[0].Profile, s.ProfileFor("Cessna 172 Skyhawk")));

        // With this folder present its sr22 wins, even though the older folder still says pa28.
        var earlier = Directory.CreateDirectory(Path.Combine(data, "CrosscheckHub")).FullName;
        File.WriteAllText(Path.Combine(earlier, "settings.json"), """{ "FallbackProfile": "sr22" }""");
        Assert.Equal("sr22", AppSettings.Load().FallbackProfile);
        // Changing the earlier file afterwards has no effect, so it was copied only once.
        File.WriteAllText(Path.Combine(earlier, "settings.json"), """{ "FallbackProfile": "da62" }""");
        Assert.Equal("sr22", AppSettings.Load().FallbackProfile);
    }
}
