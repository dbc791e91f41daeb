using System.Net.Http.Headers;
using System.Text.Json;

namespace Torlania;

/// <summary>
/// Hub Pro - one subscription for the Hub, covering every aircraft in it.
///
/// Entitlement is checked against RevenueCat's REST API, keyed on a user ID we
/// mint and keep locally. Purchases made through a RevenueCat Web Purchase Link
/// are attributed to whatever user ID the link was opened with, so this is one
/// stable ID with nothing extra entered or signed in. If a subscriber loses the
/// settings file, buying again from that computer reattaches the same way.
///
/// Only the public API key is used here, never a secret one.
/// </summary>
public sealed class ProLicense : IDisposable
{
    /// <summary>The Web Purchase Link the Hub's "Buy Pro" button sends a subscriber to.</summary>
    public const string WebPurchaseLink = "https://buy.example/checkout";

    /// <summary>
    /// RevenueCat's public app API key for the Hub - read-only, safe to
    /// ship in a client. Never the secret key.
    /// </summary>
    public const string PublicApiKey = "REVENUECAT_PUBLIC_API_KEY";

    /// <summary>The entitlement in RevenueCat's own dashboard.</summary>
    public const string Entitlement = "pro";

    private readonly AppSettings settings;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private System.Threading.Timer? poll;
    private DateTime pollUntil;

    public ProLicense(AppSettings settings)
    {
        this.settings = settings;
        // The ID is made once and saved at once, so every later check and purchase link uses the
        // same one.
        if (string.IsNullOrEmpty(settings.ProUserId))
        {
            // The "N" format gives 32 hex digits with no hyphens.
            settings.ProUserId = "hub_" + Guid.NewGuid().ToString("N");
            settings.Save();
        }
    }

    /// <summary>
    /// This build has both a public API key and a Web Purchase Link to try a
    /// purchase with at all. The toolbar's button hides itself until both are in.
    /// </summary>
    public static bool Available => PublicApiKey.Length > 0 && WebPurchaseLink.Length > 0;

    /// <summary>
    /// The one ID RevenueCat's link-based purchases attribute to - never
    /// entered by the subscriber. Persisted in settings.json.
    /// </summary>
    public string UserId => settings.ProUserId;

    public bool Active { get; private set; }
    public DateTime? Expires { get; private set; }
    public string? Error { get; private set; }

    /// <summary>Fires after every refresh, on whichever thread ran it.</summary>
    public event Action? Changed;

    /// <summary>The Web Purchase Link to send this install to.</summary>
    public string BuyUrl => WebPurchaseLink.TrimEnd('/') + "/" + Uri.EscapeDataString(UserId);

    /// <summary>The toolbar button's tooltip, and the About dialog's Pro line.</summary>
    public string Status =>
        !Available ? "Buying from the Hub isn't available yet." :
        !Active ? (Error == null ? "Free" : "Couldn't check: " + Error) :
        Expires is { } last ? $"Pro until {last.ToLocalTime():MMM d, yyyy}" : "Pro, lifetime";

    public async Task RefreshAsync()
    {
        if (!Available) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                "https://api.revenuecat.com/v1/subscribers/" + Uri.EscapeDataString(UserId));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PublicApiKey);
            using var res = await http.SendAsync(req);
            res.EnsureSuccessStatusCode();
            (Active, Expires) = Parse(await res.Content.ReadAsStringAsync(), DateTime.UtcNow);
            Error = null;
        }
        catch (Exception e) { Error = e.Message; }

        // A failed check keeps the last known state - it shouldn't read as
        // 'you don't have Pro'.
        Changed?.Invoke();
        if (Active) poll?.Change(-1, -1);   // nothing left to wait for
    }

    /// <summary>
    /// Polls while the user finishes a purchase in the browser - only for a
    /// while after one could plausibly have happened, not around the clock.
    /// </summary>
    public void WatchForPurchase()
    {
        // Every call pushes the deadline 15 minutes out. The timer is made only once.
        pollUntil = DateTime.UtcNow.AddMinutes(15);
        poll ??= new System.Threading.Timer(_ =>
        {
            // Past the deadline the timer is stopped, not disposed, so a later WatchForPurchase
            // can restart it.
            if (DateTime.UtcNow > pollUntil) poll?.Change(-1, -1);
            else _ = RefreshAsync();
        });
        poll.Change(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// Entitlement 'pro''s expires_date, or no date at all for a lifetime one.
    /// Pure - exposed for a test harness.
    /// </summary>
    public static (bool active, DateTime? expires) Parse(string json, DateTime nowUtc)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("subscriber", out var sub)
            || !sub.TryGetProperty("entitlements", out var all)
            || !all.TryGetProperty(Entitlement, out var ent))
            return (false, null);   // never bought, or bought nothing of this entitlement
        if (!ent.TryGetProperty("expires_date", out var d) || d.ValueKind == JsonValueKind.Null)
            return (true, null);    // active, no expiry at all - a lifetime purchase
        // A date with no offset is read as UTC, and one with an offset is converted. Either way it
        // compares with nowUtc.
        var expires = DateTime.Parse(d.GetString()!, null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
        // A lapsed entitlement still returns its date, with active false.
        return (expires > nowUtc, expires);
    }

    public void Dispose() { poll?.Dispose(); http.Dispose(); }
}
