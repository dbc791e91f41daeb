/*
 * Builds, installs and locates a package folder for a simulator's Community directory. Files
 * gathers the content: a binary panel file made by CompilePanel, whose text fields pass through
 * EncodeText's per-character tables, plus every embedded resource under the TorlaniaLink/ prefix.
 * Install calls Uninstall first, writes each file under the package folder, then writes
 * layout.json and manifest.json describing those same files. IsInstalled looks only for the
 * manifest, so an install that stops before the manifest is written reads as not installed.
 * FindCommunityFolders reads each known UserCfg.opt through InstalledPackagesPath and
 * ParseInstalledPackagesPath to find Community folders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System;
using System.IO;
using System.Reflection;

namespace Torlania.Sim;

/// <summary>
/// Install / uninstall / detect the Torlania Link gauge into the simulator's Community folder.
/// The .spb in-game-panel binary is generated from encoding tables.
/// </summary>
public static class CommunityPackage
{
    public const string Name = "torlania-link";
    public const string OldName = "crosscheck-link"; // removed on upgrade from the pre-rename build
    public const string Version = "0.4.24";
    private const string Spb = "torlania-link-panel.spb";

    // Row tables: byte produced for char c at string index i is Row[c][i % 250].
    private static readonly Dictionary<char, byte[]> Row =
        SpbTables.Rows.ToDictionary(kv => kv.Key, kv => Convert.FromBase64String(kv.Value));

    /// <summary>
    /// Each character's byte depends on both the character and its position, so one character can
    /// encode differently at different positions; for example "ab" gives Row['a'][0], Row['b'][1],
    /// then the terminator Row['\0'][2]. Positions wrap every 250, so index 251 uses column 1. Each
    /// row must hold at least 250 bytes, and a character with no row throws ArgumentException.
    /// </summary>
    public static byte[] EncodeText(string s)
    {
        // One extra slot holds the terminator, so the output is always one byte longer than the
        // input; an empty string gives the single byte Row['\0'][0].
        var a = new byte[s.Length + 1];
        for (int i = 0; i < s.Length; i++)
        {
            if (!Row.TryGetValue(s[i], out var r)) throw new ArgumentException("Character not encodable: " + s[i]);
            a[i] = r[i % 250];
        }
        a[s.Length] = Row['\0'][s.Length % 250];
        return a;
    }

    /// <summary>
    /// Emit the .spb: a __CATALOG__ in-game-panel file containing one panel (id) that loads the given url.
    /// </summary>
    public static byte[] CompilePanel(string fileName, string panelId, string name, string url, string icon,
                                      float minWidth, float minHeight, float defaultWidth, float defaultHeight,
                                      float defaultTop, float defaultRight, int resizeDirections = 3,
                                      bool buttonVisible = true)
    {
        void I(BinaryWriter w, int v) => w.Write(v);
        // Writes the tag, then the encoded length including the terminator, then the bytes; the
        // 19-character panel id "TORLANIA_LINK_PANEL" is written with length 20.
        void Text(BinaryWriter w, int tag, string s) { var b = EncodeText(s); w.Write(tag); w.Write(b.Length); w.Write(b); }

        // The panel fields go into their own stream first because the outer record writes the
        // group's length before its bytes.
        var inner = new MemoryStream();
        // leaveOpen lets the MemoryStream outlive the writer, whose disposal flushes it, so
        // inner.Length and ToArray below see every byte.
        using (var w = new BinaryWriter(inner, Encoding.UTF8, leaveOpen: true))
        {
            Text(w, 6, panelId);
            Text(w, 7, name);
            Text(w, 8, url);
            I(w, 9); I(w, resizeDirections);
            // Each size or position field is a tag int followed by a 4-byte float.
            foreach (var (tag, val) in new (int, float)[] { (10, minWidth), (11, minHeight), (12, defaultWidth),
                                                           (13, defaultHeight), (14, defaultTop), (15, defaultRight) })
            { I(w, tag); w.Write(val); }
            // Tag 16 = toolbar button icon.
            Text(w, 16, icon);
            I(w, 17); I(w, buttonVisible ? 1 : 0);  // 17 = default toolbar-button visibility
            I(w, 0);                                 // end of InGamePanels group
        }

        var outer = new MemoryStream();
        using (var w = new BinaryWriter(outer, Encoding.UTF8, leaveOpen: true))
        {
            Text(w, 2, "InGamePanels");
            I(w, 3);               // kind
            I(w, 1);               // 1 = cataloged (inside the __CATALOG__ block)
            I(w, 0);               // header
            Text(w, 4, fileName);  // file name
            I(w, 5);               // field tag: group payload
            // The whole panel group is embedded as a length prefix followed by its bytes.
            I(w, (int)inner.Length); w.Write(inner.ToArray());
            I(w, 0);               // close group
        }

        var full = new MemoryStream();
        using (var w = new BinaryWriter(full, Encoding.UTF8, leaveOpen: true))
        {
            // A fixed byte header is written verbatim. It is followed by the value 1 and the outer
            // record with its length prefix.
            w.Write(Convert.FromBase64String("rOsUAAAAAQAAAAAAAAAAAgAAAQAAAAAAAAASAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB712/uuxR8Sa5ZDM3ZDqpo"
                                             + "/////16JrL3QXg1IjQnECFeFwv//////IJSC4KJPtUyCsvGLbQ+SVggAAAC6/hTnyr0YTYZf7pkSZtYl"
                                             + "/////ynO81Ctq6VPg6Lm8k33iZH/////xX+l0//eyU64T9ybKQGKtP////+iIvpamr7eS4htoaByh5/a"
                                             + "/////199tWgT9dFLsyFhXQrPjUf/////VH/OV+a7b0S/+GXOArUwCQQAAAC8tzq64o9rTZcpMYMdQlLf"
                                             + "BAAAAD5NzvA2grJIpbdVm+x3gQoEAAAA2LBCMlumsUafz59L3zZ9pgQAAAAxfqMvZj3uRKle/KzJqpPl"
                                             + "BAAAAOXh5OZVG4NIsf8UiVxzwu4EAAAAH3+DRI4B4Eu0FnqnDSz7SwQAAADZO8f7x5HoRZREO8ddpmUd"
                                             + "//////4gnp1A7oFEuXUHb1jo4UwEAAAA"));
            I(w, 1);
            I(w, (int)outer.Length); w.Write(outer.ToArray());
        }
        return full.ToArray();
    }

    /// <summary>All content files to write: path -> bytes (embedded resources, raw SPB).</summary>
    public static List<(string Path, byte[] Content)> Files()
    {
        var files = new List<(string, byte[])>();
        // The panel gets minimum size 15 by 15, default size 22 by 24, top 30 and right 2. It
        // keeps the default of 3 resize directions and a visible toolbar button.
        files.Add(("InGamePanels/" + Spb, CompilePanel(
            Spb, "TORLANIA_LINK_PANEL",
            "TorlaniaLink",
            "html_UI/InGamePanels/TorlaniaLink/TorlaniaLink.html",
            "ICON_TOOLBAR_TORLANIA", 15, 15, 22, 24, 30, 2)));

        // Ship every embedded TorlaniaLink/ resource.
        var asm = typeof(CommunityPackage).Assembly;
        foreach (var res in asm.GetManifestResourceNames().Where(r => r.StartsWith("TorlaniaLink/")))
        {
            // The null-forgiving operator relies on the name coming from the same assembly's
            // resource list.
            using var s = asm.GetManifestResourceStream(res)!;
            using var ms = new MemoryStream(); s.CopyTo(ms);
            // Strips the prefix and turns backslashes into forward slashes, so
            // "TorlaniaLink/a\b.js" becomes "a/b.js".
            files.Add((res["TorlaniaLink/".Length..].Replace('\\', '/'), ms.ToArray()));
        }
        return files;
    }

    public static string Install(string community)
    {
        // Clearing first means files dropped from the shipped content do not stay in the folder
        // from an earlier install.
        Uninstall(community);
        string folder = Path.Combine(community, Name);
        var files = Files();
        // One timestamp, a UTC Windows file time, is shared by every layout entry.
        long stamp = DateTime.UtcNow.ToFileTimeUtc();
        foreach (var (path, content) in files)
        {
            // Package paths use '/' internally and are converted to the platform separator only
            // here.
            string dest = Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.WriteAllBytes(dest, content);
        }
        // layout.json is a flat list of {path, size, date}, paths relative to the package folder.
        var layout = new { content = files.Select(f => new { path = f.Path, size = f.Content.Length, date = stamp }).ToArray() };
        // The listed sizes cover only the shipped content. layout.json and manifest.json are not
        // among the entries.
        File.WriteAllText(Path.Combine(folder, "layout.json"), JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true }));
        // total_package_size is the same content byte sum, zero-padded to 20 digits, so 1234
        // becomes "00000000000000001234".
        var manifest = new Dictionary<string, object?>
        {
            ["dependencies"] = Array.Empty<object>(), ["content_type"] = "MISC",
            ["title"] = "Torlania Link", ["manufacturer"] = "Torlania", ["creator"] = "Torlania",
            ["package_version"] = Version, ["minimum_game_version"] = "1.8.3",
            ["release_notes"] = new { neutral = new { LastUpdate = "", OlderHistory = "" } },
            ["total_package_size"] = files.Sum(f => (long)f.Content.Length).ToString("D20"),
        };
        File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        return folder;
    }

    /// <summary>
    /// Deletes recursively and skips folders that do not exist. Errors such as a locked file
    /// propagate to the caller.
    /// </summary>
    public static void Uninstall(string community)
    {
        // Remove the current package and any leftover from the pre-rename build.
        foreach (var dir in new[] { Name, OldName })
        {
            string f = Path.Combine(community, dir);
            if (Directory.Exists(f)) Directory.Delete(f, true);
        }
    }

    /// <summary>
    /// Only the manifest is checked, so a folder holding content files but no manifest counts as
    /// not installed.
    /// </summary>
    public static bool IsInstalled(string community) => File.Exists(Path.Combine(community, Name, "manifest.json"));

    /// <summary>Every MSFS Community folder found from <c>InstalledPackagesPath</c> in each known UserCfg.opt, deduped.</summary>
    public static List<(string Label, string Path)> FindCommunityFolders()
    {
        // Each known config lives under either local or roaming application data.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var configs = new (string Label, string UserCfg)[]
        {
            ("MSFS 2024", Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")),
            ("MSFS 2024 (Steam)", Path.Combine(roam, "Microsoft Flight Simulator 2024", "UserCfg.opt")),
            ("MSFS 2020", Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")),
            ("MSFS 2020 (Steam)", Path.Combine(roam, "Microsoft Flight Simulator", "UserCfg.opt")),
        };
        var found = new List<(string Label, string Path)>();
        foreach (var (label, userCfg) in configs)
        {
            string? root = InstalledPackagesPath(userCfg);
            if (root is null) continue;
            string community = Path.Combine(root, "Community");
            // Several configs may point at the same packages root. The case-insensitive check
            // keeps only the first label found for a folder.
            if (Directory.Exists(community) && !found.Any(f => string.Equals(f.Path, community, StringComparison.OrdinalIgnoreCase)))
                found.Add((label, community));
        }
        return found;
    }

    /// <summary>The sim's package root from a UserCfg.opt, or null if unreadable/absent.</summary>
    public static string? InstalledPackagesPath(string userCfg)
    {
        // Any read failure yields null, so one unreadable config only skips that entry in
        // FindCommunityFolders.
        try { return File.Exists(userCfg) ? ParseInstalledPackagesPath(File.ReadAllText(userCfg)) : null; }
        catch { return null; }
    }

    /// <summary>Read the quoted value of <c>InstalledPackagesPath "&lt;path&gt;"</c> from UserCfg.opt text.</summary>
    public static string? ParseInstalledPackagesPath(string cfg)
    {
        foreach (string line in cfg.Split('\n'))
        {
            // Splitting on '\n' leaves a trailing '\r' on Windows line endings, which Trim
            // removes.
            string l = line.Trim();
            if (!l.StartsWith("InstalledPackagesPath", StringComparison.OrdinalIgnoreCase)) continue;
            // Takes the text between the first and last quote, so InstalledPackagesPath "D:\Sim"
            // yields D:\Sim. A matching line without two quotes is skipped and the search goes on.
            int q1 = l.IndexOf('"');
            int q2 = l.LastIndexOf('"');
            if (q1 >= 0 && q2 > q1) return l[(q1 + 1)..q2];
        }
        return null;
    }
}
