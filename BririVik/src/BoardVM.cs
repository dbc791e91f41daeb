using System;
using System.Linq;
using System.Windows.Input;
using Torlania;
using Torlania.Protocol;

namespace BririVik;

/// <summary>One board on USB or one device on Wi-Fi: what it is, and its own settings.</summary>
public sealed class BoardVM : Section
{
    private readonly HubService hub;
    private readonly BoardView view;
    private BoardSettings Settings => view.Settings;

    public BoardVM(HubService hub, BoardView view)
    {
        this.hub = hub;
        this.view = view;
        IdentifyCommand = new Relay(() => hub.Identify(view));
    }

    public override string Title => Settings.Name;
    public override string Glyph => IsRemote ? "\uE8EA" : "\uE7F8";
    public override string Group => IsRemote ? "DEVICES" : "BOARDS";

    public string Serial => view.Serial;
    public bool IsRemote => view.IsRemote;
    public string KindText => view.Firmware.Length > 0 ? $"{view.Kind} (firmware {view.Firmware})" : view.Kind;
    public string Address => view.Address;
    public string Firmware => view.Firmware;
    public string ActiveProfile => view.ActiveProfile;
    /// <summary>The last shared change made on it, with its local time; empty before the first.</summary>
    public string LastShared => view.LastSharedAt == DateTime.MinValue ? "" : $"{view.LastSharedAt.ToLocalTime():HH:mm:ss}  {view.LastShared}";

    /// <summary>The name it shows when identified, and in the menu.</summary>
    public string Name
    {
        get => Settings.Name;
        set
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            Settings.Name = value.Trim(); hub.Apply(view, false);
            Raise(nameof(Name)); Raise(nameof(Title));
        }
    }

    /// <summary>0..255, as the board takes it.</summary>
    public int Brightness
    {
        get => Settings.Brightness;
        set { Settings.Brightness = Math.Clamp(value, 0, 255); hub.Apply(view, false); Raise(nameof(Brightness)); }
    }

    /// <summary>"auto" (from the aircraft) or one of the Hub's profiles.</summary>
    public string[] Profiles { get; } = AppSettings.Profiles.Prepend("auto").ToArray();
    public string Profile
    {
        get => Settings.Profile;
        set { Settings.Profile = value; hub.Apply(view, false); Raise(nameof(Profile)); }
    }

    public Page[] Pages { get; } = Enum.GetValues<Page>();
    public Page StartPage
    {
        get => Settings.StartPage;
        set { Settings.StartPage = value; hub.Apply(view, true); Raise(nameof(StartPage)); }
    }

    /// <summary>Shows its name on it, to tell which is which.</summary>
    public ICommand IdentifyCommand { get; }

    /// <summary>Re-reads what the board reports; its own settings only change here.</summary>
    public void Refresh()
    {
        foreach (var p in new[] { nameof(KindText), nameof(Address), nameof(Firmware), nameof(ActiveProfile), nameof(LastShared) })
            Raise(p);
    }
}
