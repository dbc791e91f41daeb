using System;
using System.Diagnostics;
using System.Windows;
using Torlania;

namespace BririVik;

/// <summary>The start: settings, the log file, the hub, then the window over it.</summary>
public sealed class App : Application
{
    /// <summary>The log file, written while KeepLog is on.</summary>
    public static LogFile HubLog { get; private set; } = null!;
    /// <summary>Where the log files go: the settings folder.</summary>
    public static string Folder => AppSettings.Folder;

    [STAThread]
    public static void Main(string[] args)
    {
        // Started by the Hub it replaces: once that one has ended, the files it left can go.
        var at = Array.IndexOf(args, "--after-update");
        if (at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var pid))
        {
            try { using var old = Process.GetProcessById(pid); old.WaitForExit(30_000); }
            catch (ArgumentException) { }   // already gone
            HubUpdates.CleanUp(AppContext.BaseDirectory);
        }

        var settings = AppSettings.Load();
        HubLog = new LogFile(Folder, "BririVik") { Enabled = settings.KeepLog };
        // What kills the Hub reaches the file before it goes.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => HubLog.WriteNow("crash: " + e.ExceptionObject);
        var hub = new HubService(settings, new FileTokenStore());
        hub.Log += HubLog.Write;
        try
        {
            var app = new App();
            // MainVM takes the running Application's dispatcher.
            app.Startup += (_, _) => new MainWindow { DataContext = new MainVM(hub) }.Show();
            app.Run();
        }
        finally { hub.Dispose(); HubLog.Dispose(); }
    }
}
