/*
 * Holds the app's support contact points and builds a plain-text diagnostic report for a user to
 * send. Before the activity lines go into the report, anything shaped like an email address is
 * masked.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Torlania;

/// <summary>Where a user who has something to say can say it, and the words a report
/// of a problem needs.</summary>
///
/// The app must work the same in every language, so the reach points are URLs and
/// addresses rather than translated text.
public static class Support
{
    public const string Email = "support@torlania.example";

    /// <summary>The reach points and what is behind each. A network with no address
    /// is a row with nothing in it, and so does not appear: visibility is the feature.</summary>
    public static IEnumerable<(string Name, string Url)> SocialShown
        => Social.Where(s => s.Url.Length > 0);

    /// <summary>
    /// Every URL here is empty, so SocialShown yields nothing until one is filled in.
    /// </summary>
    public static readonly (string Name, string Url)[] Social =
    [
        ("YouTube", ""), ("Instagram", ""), ("X", ""),
        ("Facebook", ""), ("Reddit", ""), ("Bluesky", ""),
    ];

    public const string Page = "https://torlania.example/docs/support/";

    public const string Troubleshooting = "https://torlania.example/docs/troubleshooting/";

    public const string Discord = "https://discord.gg/example";

    /// <summary>
    /// Only the subject is escaped; the address is used as it stands.
    /// </summary>
    public static string MailTo =>
        "mailto:" + Email + "?subject=" + Uri.EscapeDataString("Torlania Hub support");

    /// <summary>The diagnostic pack: everything a report is missing
    /// without it, already gathered.
    ///
    /// The activity log may hold an email in a line, and this text leaves the
    /// machine. Those addresses are replaced first.</summary>
    public static string Diagnostics(
        string hubVersion, string os,
        string simulator, string simState,
        string aircraft, IEnumerable<string> devices,
        bool linked, IEnumerable<string> activity)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Torlania Hub {hubVersion}");
        sb.AppendLine($"Windows: {os}");
        sb.AppendLine($"Simulator: {simulator}, {simState}");
        // A blank or whitespace aircraft name shows as a dash, so the line is never left empty.
        sb.AppendLine($"Aircraft: {(string.IsNullOrWhiteSpace(aircraft) ? "—" : aircraft)}");
        // Devices are read into a list once, so the count test and the join work on the same
        // items.
        var devs = devices.ToList();
        sb.AppendLine($"Devices: {(devs.Count == 0 ? "none" : string.Join("; ", devs))}");
        sb.AppendLine($"Account: {(linked ? "linked" : "not linked")}");
        sb.AppendLine();
        sb.AppendLine("Activity:");
        // Only the first 40 activity lines are kept, in the order given. In each one, any run of
        // non-space text with an @ followed by a dot becomes "(email)".
        foreach (var line in activity.Take(40))
            sb.AppendLine(EmailLike.Replace(line, "(email)"));
        return sb.ToString();
    }

    /// <summary>An address in running text.</summary>
    static readonly Regex EmailLike = new(@"[^\s@]+@[^\s@]+\.[^\s@]+");
}
