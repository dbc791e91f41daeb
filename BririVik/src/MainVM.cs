using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Torlania;

namespace BririVik;

/// <summary>what the window shows and can do</summary>
public sealed class MainVM : Observable
{
    private readonly HubService hub;
    private readonly Dispatcher ui;
    private readonly HomeSection home;
    private readonly CockpitSection cockpit;
    private readonly SimulatorSection simulator;

    public MainVM(HubService hub)
    {
        this.hub = hub;
        // Captured once so every hub event below can be posted onto the UI thread. WPF only lets
        // bound collections and properties change there, so this needs a running Application.
        ui = Application.Current.Dispatcher;

        home = new HomeSection(this);
        Add(home);
        cockpit = new(this, hub);
        Add(cockpit);
        simulator = new SimulatorSection(this);
        Add(simulator);
        Add(new ProSection(this));
        Add(new HubSection(this));
        // Set directly rather than through Selected, whose setter clears the old selection and
        // would dereference null here.
        selected = home;
        home.IsSelected = true;

        // Hub events are posted with BeginInvoke, not run inline, so the collections below only
        // ever change on the UI thread.
        hub.BoardsChanged += () => ui.BeginInvoke(SyncBoards);
        hub.SimChanged += () => ui.BeginInvoke(() =>
        {
            Raise(nameof(SimState)); Raise(nameof(SimConnected)); Raise(nameof(Aircraft));
            // once the simulator has closed, its next start loads the extension: no restart is owed anymore
            if (!hub.Sim.Connected && restartFor.Count > 0) { restartFor.Clear(); RaiseExtension(); }
        });
        hub.Log += m => ui.BeginInvoke(() => Say(m));
        hub.Shared.Changed += () => ui.BeginInvoke(cockpit.Refresh);
        hub.Pro.Changed += () => ui.BeginInvoke(() => { Raise(nameof(ProStatus)); Raise(nameof(ProActive)); Raise(nameof(CanBuyPro)); });

        // linked, Buy Pro opens the account; otherwise the shop, watched for the purchase
        BuyProCommand = new Relay(() =>
        {
            if (hub.Account.Status == HubAccount.State.Linked) Open(HubAccount.ProPage);
            else { Open(hub.Pro.BuyUrl); hub.Pro.WatchForPurchase(); }
        });
        hub.Account.Changed += () => ui.BeginInvoke(RaiseAccount);
        LinkCommand = new Relay(() => hub.Account.StartLinkAsync());
        OpenLinkPageCommand = new Relay(() => { if (hub.Account.Code is { } c) Open(HubAccount.LinkPage(c)); });
        CancelLinkCommand = new Relay(hub.Account.CancelLink);
        UnlinkCommand = new Relay(() =>
        {
            if (Dialog.Show("Unlink this PC",
                $"Sign this PC out of {hub.Account.Email}? Its place on the account is freed, and the Hub goes back to free unless Pro was bought in it.",
                "Unlink", "Cancel") == "Unlink") hub.Account.UnlinkAsync();
        });
        ManageAccountCommand = new Relay(() => Open(HubAccount.Origin));
        OpenDevicesCommand = new Relay(() => Open(HubAccount.DevicesPage));
        CheckProCommand = new Relay(() => { hub.Pro.RefreshAsync(); hub.Account.CheckInAsync(); });
        InstallPanelCommand = new Relay(InstallPanel);
        RemovePanelCommand = new Relay(RemovePanel);
        OpenSimulatorCommand = new Relay(() => Selected = simulator);
        DismissExtensionCommand = new Relay(() => { extensionDismissed = true; RaiseExtension(); });
        InstallUpdateCommand = new Relay(InstallUpdate);
        CheckUpdateNowCommand = new Relay(() => CheckForUpdate(true));
        // If the current log file doesn't exist, for example while logging is off, the folder
        // opens instead.
        OpenLogCommand = new Relay(() => Open(File.Exists(App.HubLog.CurrentPath) ? App.HubLog.CurrentPath : App.Folder));
        OpenLogsFolderCommand = new Relay(() => Open(App.Folder));
        SaveLogsCommand = new Relay(SaveLogs);
        EmailSupportCommand = new Relay(() => Open(Support.MailTo));
        SupportPageCommand = new Relay(() => Open("https://torlania.com/docs/support/"));
        DiscordCommand = new Relay(() => Open(Support.Discord));
        CopyDiagnosticsCommand = new Relay(CopyDiagnostics);
        UpdateNotesCommand = new Relay(() => { if (update?.NotesUrl is { } n) Open(n); });
        SkipUpdateCommand = new Relay(() =>
        {
            if (update is null) return;
            // Stored as the three-part version that CheckForUpdate compares against.
            hub.Settings.SkippedHubVersion = update.Version.ToString(3);
            hub.Settings.Save();
            SetUpdate(null);
        });

        // soon after start, then every 12 hours, it checks for a newer one: nobody is watching to hit Refresh
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The interval is changed on the first tick, so the first check runs 5 seconds after start
        // and each later one 12 hours after the one before.
        timer.Tick += (_, _) => { timer.Interval = TimeSpan.FromHours(12); CheckForUpdate(false); };
        timer.Start();

        // the instruments and the link code's countdown keep moving
        var beat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        beat.Tick += (_, _) =>
        {
            foreach (var b in Instruments) b.Refresh();
            // Raised only while a code is waiting. Once linked or signed out, the countdown text
            // does not change.
            if (hub.Account.Status == HubAccount.State.Linking) Raise(nameof(AccountCountdown));   // the code's last minute
        };
        beat.Start();
        SyncBoards();
    }

    public ObservableCollection<Section> Sections { get; } = new();
    public ObservableCollection<BoardVM> Instruments { get; } = new();
    public ObservableCollection<string> Log { get; } = new();

    /// <summary>puts a section in the menu, at the end or at the given place; opening it selects it</summary>
    private void Add(Section s, int at = -1)
    {
        s.OpenCommand = new Relay(() => Selected = s);
        if (at < 0) Sections.Add(s); else Sections.Insert(at, s);
    }

    private void Say(string m)
    {
        // Newest first. The loop below drops the oldest entries from the end, so at most 300 are
        // kept.
        Log.Insert(0, $"{DateTime.Now:HH:mm:ss}  {m}");
        while (Log.Count > 300) Log.RemoveAt(Log.Count - 1);
    }

    private static void Open(string target)
    {
        // A target that can't be opened is ignored with no message.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
    }

    private Section selected;
    private bool logOpen = true;
    public Section Selected
    {
        get => selected;
        set
        {
            // Null is ignored, and picking the current section again raises nothing.
            if (value is null || value == selected) return;
            selected.IsSelected = false; selected = value; selected.IsSelected = true;
            Raise(nameof(Selected));
        }
    }

    /// <summary>
    /// New ones appear, vanished ones go away, and the rest keep their place: devices on Wi-Fi first, then boards
    /// on USB, right after the home section.
    /// </summary>
    private void SyncBoards()
    {
        // Wi-Fi devices always show, USB boards only with TORLANIA_BOARDS=1. OrderBy is a stable
        // sort, so each group keeps the hub's order.
        var current = hub.Boards.Where(v => v.IsRemote || ShowBoards).OrderBy(v => v.IsRemote ? 0 : 1).ToList();
        // Copied with ToList because Instruments is changed inside the loop. A removed board that
        // was open sends the user back to home.
        foreach (var g in Instruments.Where(b => current.All(v => v.Serial != b.Serial)).ToList())
        {
            Instruments.Remove(g);
            Sections.Remove(g);
            if (Selected == g) Selected = home;
        }

        // i is the board's place in Instruments. In Sections it sits one further on, because home
        // holds index 0: the third board (i = 2) goes to Sections index 3, ahead of the fixed
        // sections.
        int i = 0;
        foreach (var v in current)
        {
            var b = Instruments.FirstOrDefault(x => x.Serial == v.Serial);
            if (b is null)
            {
                b = new BoardVM(hub, v);
                Instruments.Insert(i, b);
                Add(b, 1 + i);
            }
            else if (Instruments.IndexOf(b) != i)
            {
                // Both lists move together, so the menu order always matches Instruments.
                Instruments.Move(Instruments.IndexOf(b), i);
                Sections.Move(Sections.IndexOf(b), 1 + i);
            }
            b.Refresh();
            i++;
        }
        // These values all come from Instruments, so they are raised after the whole sync rather
        // than per change.
        Raise(nameof(NoDevices)); Raise(nameof(NoBoards)); Raise(nameof(ShowBoardsHint));
        Raise(nameof(NoInstruments)); Raise(nameof(InstrumentsSummary));
        cockpit.Refresh();
    }

    /// <summary>
    /// With no instruments at all, both NoDevices and NoBoards are true.
    /// </summary>
    public bool NoDevices => Instruments.All(b => !b.IsRemote);
    public bool NoBoards => Instruments.All(b => b.IsRemote);

    /// <summary>set in the environment (TORLANIA_BOARDS=1): USB boards show then</summary>
    public static readonly bool ShowBoards = Environment.GetEnvironmentVariable("TORLANIA_BOARDS") == "1";

    /// <summary>shown while USB boards are on but none is connected</summary>
    public bool ShowBoardsHint => ShowBoards && NoBoards;
    public bool NoInstruments => Instruments.Count == 0;

    /// <summary>how many devices are on Wi-Fi and how many boards on USB</summary>
    public string InstrumentsSummary
    {
        get
        {
            // usb counts the USB boards, meaning everything that is not remote.
            int remote = Instruments.Count(b => b.IsRemote), usb = Instruments.Count - remote;
            if (remote + usb == 0) return "No instrument connected yet";
            var parts = new List<string>();
            if (remote > 0) parts.Add(remote == 1 ? "1 device on Wi-Fi" : $"{remote} devices on Wi-Fi");
            if (usb > 0) parts.Add(usb == 1 ? "1 board on USB" : $"{usb} boards on USB");
            return string.Join("  ·  ", parts);
        }
    }

    public string HubName => "BririVik on " + Environment.MachineName;
    public string HubAddresses => string.Join("   ", HubService.LocalAddresses());
    public string HubPort => $"port {Torlania.Boards.BoardManager.NetworkPort}";

    public string SimState => hub.Sim.State;
    public bool SimConnected => hub.Sim.Connected;
    public string Aircraft => string.IsNullOrEmpty(hub.AircraftTitle) ? "—" : hub.AircraftTitle;

    public string ProStatus
    {
        get
        {
            if (hub.Account.Status == HubAccount.State.Linked)
            {
                // A linked account without Pro still shows the licence bought in this Hub, if that
                // one is active.
                if (!hub.Account.ProActive)
                    return hub.Pro.Active ? hub.Pro.Status
                                          : $"Free: {hub.Account.Email} has no Pro";
                return hub.Account.ProExpires is { } exp ? $"Pro on {hub.Account.Email}, until {exp.ToLocalTime():MMM d, yyyy}"
                                                         : $"Pro on {hub.Account.Email}, lifetime";
            }
            return hub.Pro.Status;
        }
    }

    /// <summary>
    /// Either source is enough: a licence in this Hub or Pro on the linked account.
    /// </summary>
    public bool ProActive => hub.Pro.Active || hub.Account.ProActive;

    /// <summary>linked, while the account has no Pro; otherwise while a licence can be bought and none is active</summary>
    public bool CanBuyPro => hub.Account.Status == HubAccount.State.Linked ? !ProActive : ProLicense.Available && !hub.Pro.Active;

    // what the "Torlania account" section shows: an account on this PC, or the button that makes one
    public bool AccountSignedOut => hub.Account.Status == HubAccount.State.SignedOut;
    public bool AccountLinking => hub.Account.Status == HubAccount.State.Linking;
    public bool AccountLinked => hub.Account.Status == HubAccount.State.Linked;
    public string AccountCode => hub.Account.Code ?? "";
    /// <summary>
    /// Formatted as minutes:seconds, so 90 seconds left reads "Expires in 1:30". It is empty once
    /// the code has expired or there is none.
    /// </summary>
    public string AccountCountdown => hub.Account.CodeExpires is { } t && t > DateTime.UtcNow ? $"Expires in {t - DateTime.UtcNow:m\\:ss}" : "";
    public string AccountEmail => hub.Account.Email;
    public string AccountDevice => hub.Account.DeviceName.Length > 0 ? "This PC is " + hub.Account.DeviceName + " on the account" : "";

    /// <summary>why linking failed, if it did</summary>
    public string AccountError => hub.Account.Error ?? "";
    public bool HasAccountError => hub.Account.Error is not null;
    public bool AccountDeviceLimit => hub.Account.DeviceLimit;
    public ICommand LinkCommand { get; }
    public ICommand OpenLinkPageCommand { get; }
    public ICommand CancelLinkCommand { get; }
    public ICommand UnlinkCommand { get; }
    public ICommand ManageAccountCommand { get; }
    public ICommand OpenDevicesCommand { get; }

    private void RaiseAccount()
    {
        // ProStatus, ProActive and CanBuyPro are raised here too, because they read the account's
        // state.
        foreach (var p in new[] { nameof(AccountSignedOut), nameof(AccountLinking), nameof(AccountLinked), nameof(AccountCode),
                                   nameof(AccountCountdown), nameof(AccountEmail), nameof(AccountDevice), nameof(AccountError), nameof(HasAccountError), nameof(AccountDeviceLimit),
                                   nameof(ProStatus), nameof(ProActive), nameof(CanBuyPro) }) Raise(p);
    }

    /// <summary>the activity list under the page: open to start with, folded away by the arrow</summary>
    public bool LogOpen { get => logOpen; set { logOpen = value; Raise(nameof(LogOpen)); } }
    public ICommand OpenLogCommand { get; }
    public ICommand OpenLogsFolderCommand { get; }
    public ICommand SaveLogsCommand { get; }

    /// <summary>whether the activity is written to a log file too</summary>
    public bool KeepLog
    {
        get => hub.Settings.KeepLog;
        set
        {
            // When turning off, the note is written before logging stops. When turning on, it is
            // written after logging starts. Either way the note reaches the file.
            if (!value) App.HubLog.WriteNow("--- log file turned off");
            App.HubLog.Enabled = value;
            if (value) App.HubLog.Write("--- log file turned on");
            hub.Settings.KeepLog = value; hub.Settings.Save();
            Raise(nameof(KeepLog));
        }
    }

    private void CopyDiagnostics()
    {
        // Only the Wi-Fi devices' kinds go into the diagnostics. USB boards are left out.
        var text = Support.Diagnostics(Current.ToString(3), Environment.OSVersion.VersionString,
            Simulator, SimState, Aircraft, Instruments.Where(b => b.IsRemote).Select(b => b.KindText),
            hub.Account.Status == HubAccount.State.Linked, Log);
        try { System.Windows.Clipboard.SetText(text); Say("Diagnostics copied: paste them into your email to support@torlania.com"); }
        catch (Exception ex) { Say("Diagnostics not copied: " + ex.Message); }
    }

    public ICommand EmailSupportCommand { get; }
    public ICommand SupportPageCommand { get; }
    public ICommand DiscordCommand { get; }
    public ICommand CopyDiagnosticsCommand { get; }
    public bool HasDiscord => Support.Discord.Length > 0;

    /// <summary>the log folder, zipped to a place the user picks</summary>
    private void SaveLogs()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save the Hub's logs",
            FileName = $"BririVik-logs-{DateTime.Now:yyyy-MM-dd}.zip",
            Filter = "Zip (*.zip)|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        // ShowDialog returns null or false when the user cancels, and then nothing is saved.
        if (dialog.ShowDialog() != true) return;
        try { LogFile.Zip(App.Folder, dialog.FileName); Say("Logs saved: " + dialog.FileName); }
        catch (Exception ex) { Say("Logs not saved: " + ex.Message); }
    }

    // --- the panel, for the simulator that has one: MSFS -------------------------------------------

    /// <summary>what is installed, for each MSFS found</summary>
    public string PanelStatus
    {
        get
        {
            var found = Torlania.Sim.CommunityPackage.FindCommunityFolders();
            if (found.Count == 0) return "No MSFS found on this computer.";
            return string.Join("\n", found.Select(s =>
                $"{s.Label}: {(!Torlania.Sim.CommunityPackage.IsInstalled(s.Path) ? "not installed" :
                   restartFor.Contains(s.Label) ? "installed, restart the simulator" : "installed")}"));
        }
    }

    /// <summary>
    /// The simulators found without the extension, while MSFS is the one chosen and the demo is off.
    /// </summary>
    private List<string> MissingExtension =>
        hub.Settings.Simulator != "msfs" || hub.Settings.UseDemo ? new List<string>() :
        Torlania.Sim.CommunityPackage.FindCommunityFolders()
                   .Where(s => !Torlania.Sim.CommunityPackage.IsInstalled(s.Path))
                   .Select(s => s.Label).ToList();
    private bool extensionDismissed;

    /// <summary>the simulators the extension was installed into while running: they need a restart to load it</summary>
    private readonly HashSet<string> restartFor = new();

    /// <summary>until dismissed, while the extension is missing or waits for a restart</summary>
    public bool ExtensionBanner => !extensionDismissed && (MissingExtension.Count > 0 || restartFor.Count > 0);
    /// <summary>
    /// Each read searches for the Community folders again.
    /// </summary>
    public bool ExtensionMissing => MissingExtension.Count > 0;
    public string ExtensionText
    {
        get
        {
            // Read once, so the folders are searched a single time. A missing extension is
            // reported before a pending restart.
            var missing = MissingExtension;
            if (missing.Count > 0) return
                "The Torlania extension isn't installed in " + string.Join(" and ", missing) +
                " yet: flight plans and airspaces won't reach the apps.";
            if (restartFor.Count > 0) return
                "The Torlania extension is installed. Restart " + string.Join(" and ", restartFor) + " to load it.";
            return "";
        }
    }

    /// <summary>the simulators section</summary>
    public ICommand OpenSimulatorCommand { get; }
    public ICommand DismissExtensionCommand { get; }

    private void RaiseExtension() { Raise(nameof(ExtensionBanner)); Raise(nameof(ExtensionMissing));
                                     Raise(nameof(ExtensionText)); Raise(nameof(PanelStatus)); }
    public ICommand InstallPanelCommand { get; }
    public ICommand RemovePanelCommand { get; }

    private void InstallPanel()
    {
        var folders = Torlania.Sim.CommunityPackage.FindCommunityFolders();
        if (folders.Count == 0)
        {
            Dialog.Show("Simulator panel", "No Microsoft Flight Simulator was found on this computer (its UserCfg.opt).", "OK");
            return;
        }
        // Each simulator is tried on its own, so one failure doesn't stop the others.
        int failed = 0;
        foreach (var (product, community) in folders)
        {
        try
        {
            var folder = Torlania.Sim.CommunityPackage.Install(community);
            Say("Simulator panel installed for " + product + ": " + folder);
            // A simulator that isn't running picks the package up on its next start, so no restart
            // is owed for it.
            if (hub.Sim.Connected) restartFor.Add(product);                 // already in the simulator: needs a restart
        }
        catch (Exception ex) { failed++; Say("Simulator panel not installed for " + product + ": " + ex.Message); }
        }
        RaiseExtension();
        // The error dialog shows only when every install failed. A partial success still reports
        // Installed, and the activity list names the failures.
        if (failed == folders.Count) Dialog.Show("Simulator panel", "The panel couldn't be installed. The activity list says why.", "OK");
        else Dialog.Show("Simulator panel",
            "Installed. Restart the simulator: the Torlania icon is on its toolbar.", "OK");
    }

    private void RemovePanel()
    {
        // every install it can find
        foreach (var (product, community) in Torlania.Sim.CommunityPackage.FindCommunityFolders())
        {
        try
        {
            Torlania.Sim.CommunityPackage.Uninstall(community);
            // A removed package no longer needs a restart to load, so the banner drops it.
            restartFor.Remove(product);
            Say("Simulator panel removed from " + product);
        }
        catch (Exception ex) { Say("Simulator panel not removed from " + product + ": " + ex.Message); }
        }
        RaiseExtension();
    }

    // --- the Hub's own updates -------------------------

    private HubUpdate? update;
    private string updateProgress = "";
    private bool installing;

    /// <summary>
    /// Falls back to 0.0.0 when there is no entry assembly or it has no version.
    /// </summary>
    public static Version Current => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
    public string VersionText => "Version " + Current.ToString(3);
    public bool UpdateAvailable => update is not null;
    public string UpdateText => update is null ? "" : $"BririVik {update.Version.ToString(3)} is available (this one is {Current.ToString(3)})." +
                                                      (string.IsNullOrWhiteSpace(update.Summary) ? "" : "  " + update.Summary);
    public bool HasNotes => update?.NotesUrl is not null;
    public string UpdateProgress => updateProgress;
    public ICommand InstallUpdateCommand { get; }
    public ICommand UpdateNotesCommand { get; }
    public ICommand SkipUpdateCommand { get; }
    public ICommand CheckUpdateNowCommand { get; }

    private void SetUpdate(HubUpdate? u)
    {
        update = u;
        Raise(nameof(UpdateAvailable)); Raise(nameof(UpdateText)); Raise(nameof(HasNotes));
    }

    private void SetProgress(string text) { updateProgress = text; Raise(nameof(UpdateProgress)); }

    private async Task CheckForUpdate(bool say)
    {
        var s = hub.Settings;
        // The channel and address setters call this. While installing, they must not replace the
        // update being installed.
        if (installing) return;                                     // changing where to look must not find one mid-install
        if (!s.CheckUpdates) { if (say) Say("Looking for a newer Hub is off"); return; }
        try
        {
            var found = await HubUpdates.CheckAsync(s.UpdateAddress, Current);
            // Compared as three-part strings, the same form SkipUpdateCommand stores.
            if (found is not null && found.Version.ToString(3) == s.SkippedHubVersion) found = null;    // skipped
            // Announced only when the version differs from the one already offered, so the
            // 12-hourly checks don't repeat it.
            if (found is not null && update?.Version != found.Version) Say("BririVik " + found.Version.ToString(3) + " is available");
            if (found is null && say) Say("This Hub (" + Current.ToString(3) + ") is the newest");
            // Also clears the offer when nothing newer was found.
            SetUpdate(found);
        }
        catch (Exception ex) { Say("Couldn't look for a newer Hub: " + ex.Message); }
    }

    /// <summary>
    /// Nothing awaits this method, so every exception is caught inside it.
    /// </summary>
    private async void InstallUpdate()
    {
        if (update is null || installing) return;
        // Set before the first await, so a second click during the download returns at once.
        installing = true;
        try
        {
            SetProgress("Downloading...");
            var zip = await HubUpdates.DownloadAsync(update, new Progress<DownloadProgress>(p => SetProgress("Downloading... " + p.Text)));
            SetProgress("Installing...");
            var dir = AppContext.BaseDirectory;
            // Runs on a worker thread so the window keeps drawing. The list it returns is passed
            // to NextHub with this process's path.
            List<string> written = await Task.Run(() => HubUpdates.Install(zip, dir));
            // A leftover zip is not worth failing the update for.
            try { File.Delete(zip); } catch { }
            // the new one starts, told which process to wait for, and this one leaves
            Process.Start(new ProcessStartInfo(HubUpdates.NextHub(written, Environment.ProcessPath!), $"--after-update {Environment.ProcessId}")
                          { UseShellExecute = false });
            // The new process gets this process's id after --after-update and starts before this
            // one shuts down.
            Application.Current.Shutdown();
        }
        catch (UnauthorizedAccessException)
        {
            SetProgress("");
            // The notes address doubles as the download page. Without one, or once the update is
            // no longer offered (skipped, checks off, another channel), the dialog only offers OK.
            if (Dialog.Show("Update", "The Hub can't write to its folder (" + AppContext.BaseDirectory + "). " +
                "Download the new version and unzip it over this one, or move the Hub to a folder of yours.",
                update?.NotesUrl is not null ? "Open the download page" : "OK", "Close") == "Open the download page")
                if (update?.NotesUrl is { } n) Open(n);
        }
        catch (Exception ex) { SetProgress("Not installed: " + ex.Message); }
        finally { installing = false; }
    }

    public bool CheckUpdates
    {
        get => hub.Settings.CheckUpdates;
        set
        {
            hub.Settings.CheckUpdates = value; hub.Settings.Save();
            Raise(nameof(CheckUpdates));
            // Turning checks on looks right away. Turning them off hides any update already
            // offered.
            if (value) CheckForUpdate(false); else SetUpdate(null);
        }
    }

    /// <summary>the channels, as the radios show them</summary>
    public string[] UpdateChannels { get; } = { "Stable", "Beta" };
    public string UpdateChannel
    {
        get => hub.Settings.UpdateChannel == "beta" ? "Beta" : "Stable";
        set
        {
            // Only "Beta" picks beta. Any other value is stored as stable.
            hub.Settings.UpdateChannel = value == "Beta" ? "beta" : "stable";
            // a version skipped on the other channel is offered again
            hub.Settings.SkippedHubVersion = "";
            hub.Settings.Save();
            Raise(nameof(UpdateChannel)); Raise(nameof(UpdateAddressText));
            // what was found came from the other channel
            SetUpdate(null);
            CheckForUpdate(false);
        }
    }
    public string UpdateUrl
    {
        get => hub.Settings.UpdateUrl;
        set
        {
            // Trimmed, so an address of only spaces counts as empty. Empty means the channel's own
            // address is used, as UpdateAddressText shows.
            hub.Settings.UpdateUrl = value.Trim(); hub.Settings.Save();
            Raise(nameof(UpdateUrl)); Raise(nameof(UpdateAddressText));
            CheckForUpdate(false);
        }
    }
    /// <summary>what the update address box stands for</summary>
    public string UpdateAddressText => string.IsNullOrWhiteSpace(hub.Settings.UpdateUrl)
        ? $"Empty: {hub.Settings.UpdateAddress}"
        : $"Instead of {AppSettings.ChannelUrl(hub.Settings.UpdateChannel)}";
    public ICommand BuyProCommand { get; }
    public ICommand CheckProCommand { get; }

    public bool CrashReports
    {
        get => hub.Settings.CrashReports;
        set { hub.Settings.CrashReports = value; hub.Settings.Save(); Raise(nameof(CrashReports)); }
    }

    /// <summary>the simulators the Hub can be connected to, in the order the dropdown lists them</summary>
    public string[] Simulators { get; } = { "MSFS", "X-Plane" };

    /// <summary>the one chosen to connect to</summary>
    public string Simulator
    {
        // Any stored value other than "xplane" shows as MSFS.
        get => hub.Settings.Simulator == "xplane" ? "X-Plane" : "MSFS";
        set
        {
            hub.UseSimulator(value == "X-Plane" ? "xplane" : "msfs");
            Raise(nameof(Simulator)); Raise(nameof(SimState)); Raise(nameof(SimConnected));
            RaiseExtension();               // the extension banner is only for MSFS
        }
    }

    /// <summary>for trying the hardware, or having it shown, without either simulator around</summary>
    public bool UseDemo
    {
        get => hub.Settings.UseDemo;
        set
        {
            hub.UseDemo(value);
            Raise(nameof(UseDemo)); Raise(nameof(SimState)); Raise(nameof(SimConnected));
            RaiseExtension();               // no banner while the demo runs
        }
    }
}
