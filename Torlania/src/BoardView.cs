using Torlania.Boards;
using Torlania.Protocol;

namespace Torlania;

/// <summary>A board's link plus its persisted settings.</summary>
public sealed class BoardView
{
    public required BoardLink Link { get; init; }
    public required BoardSettings Settings { get; init; }

    // Live state surfaced from the app (not persisted): the profile currently applied, and recent sync results.
    public string ActiveProfile { get; internal set; } = "";
    public string LastShared { get; internal set; } = "";
    /// <summary>
    /// DateTime.MinValue means no sync result has been recorded yet.
    /// </summary>
    public DateTime LastSharedAt { get; internal set; } = DateTime.MinValue;

    /// <summary>
    /// Serial and Firmware fall back to "" when the link has no Info, so they never return null.
    /// </summary>
    public string Serial => Link.Info?.Serial ?? "";
    public string Port => Link.PortName;
    public string Firmware => Link.Info?.Firmware ?? "";
    public Status? Status => Link.LastStatus;
    /// <summary>
    /// Follows is -1 when the link has no status yet, so callers can tell a missing reading from a
    /// real count.
    /// </summary>
    public int Follows => Link.LastStatus?.Follows ?? -1;

    /// <summary>True if this board is reached over WiFi rather than USB.</summary>
    public bool IsRemote => Link.IsNetwork;

    /// <summary>The board kind: "Board" for the USB power board, else the profile name a device reported, or "Device".</summary>
    public string Kind => !IsRemote ? "Board" : Link.Info?.Profile is { Length: > 0 } p ? p : "Device";

    /// <summary>The board's network address (the IP), or its serial port for USB boards.</summary>
    public string Address => IsRemote && System.Net.IPEndPoint.TryParse(Port.Replace("Wi-Fi ", ""), out var e)
        ? (e.Address.IsIPv4MappedToIPv6 ? e.Address.MapToIPv4() : e.Address).ToString() : Port;
}
