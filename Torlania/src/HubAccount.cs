using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torlania;

/// The Hub as a *device*: linking this PC to the signed-in account — device code + poll,
/// the device's API token, a check-in that also refreshes the account's entitlement.
/// Pure logic (seams: injected fetch + clock).
///
/// What linking buys: `pro.active` unlocks Pro features. This is entitlement + identity
/// only; the account API never sees cockpit or pilot data.
///
/// Platform transports (where the code is shown, the browser opening, the Pro gates) are
/// the desktop UI's seam.
public sealed class HubAccount : IDisposable
{
    /// The fixed account host.
    public const string Origin = "https://account.torlania.example";
    public const string DevicesPage = Origin + "/devices";
    public const string ProPage = Origin + "/pro";
    /// <summary>
    /// Escaped so a code can't break the query string.
    /// </summary>
    public static string LinkPage(string code) => Origin + "/link?code=" + Uri.EscapeDataString(code);

    public enum State { SignedOut, Linking, Linked }

    public State Status { get; private set; }
    public string? Code { get; private set; }           // while Linking: show this to the user
    public DateTime? CodeExpires { get; private set; }
    public string Email => settings.AccountEmail;
    public string UserId => settings.AccountUserId;
    public string DeviceName => settings.AccountDeviceName;
    /// True only with a *confirmed* entitlement — exactly `pro.active`. Never an assumption.
    public bool ProActive { get; private set; }
    public DateTime? ProExpires { get; private set; }
    public string? Error { get; private set; }          // human line for the UI
    public bool DeviceLimit { get; private set; }       // out of device places — point at /devices
    public TimeSpan PollEvery { get; private set; } = TimeSpan.FromSeconds(5);

    /// Raised after a start, poll, check-in, unlink, or token loss.
    public event Action? Changed;

    private readonly AppSettings settings;
    private readonly ITokenStore tokens;
    private readonly HttpClient http;
    private readonly Func<DateTime> now;
    private readonly string version;
    private CancellationTokenSource? linking;
    private string? pollToken;

    public HubAccount(AppSettings settings, ITokenStore tokens, string appVersion,
        HttpClient? http = null, Func<DateTime>? now = null)
    {
        this.settings = settings;
        this.tokens = tokens;
        version = appVersion;
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        this.now = now ?? (() => DateTime.UtcNow);
        // This is generated once and saved, so every link attempt from this install sends the same
        // id.
        if (string.IsNullOrEmpty(settings.InstallId))
        {
            settings.InstallId = "hub-" + Guid.NewGuid().ToString("N");
            settings.Save();
        }
        // Offline start: an unconfirmed-but-remembered session is assumed linked; the first
        // check-in settles it (a 401 then means the token was revoked).
        Status = tokens.Load() != null && settings.AccountEmail.Length > 0 ? State.Linked : State.SignedOut;
    }

    /// Start linking: a device code to show + where to enter it. Polled until consumed.
    public async Task StartLinkAsync()
    {
        CancelLink();
        Error = null; DeviceLimit = false;
        // Kept locally so this loop keeps its own token after a later start replaces `linking`.
        var cts = linking = new CancellationTokenSource();
        try
        {
            var req = new JsonObject
            {
                ["device"] = new JsonObject { ["install_id"] = settings.InstallId, ["kind"] = "hub", ["name"] = MachineName, ["app_version"] = version },
                ["claim_app_user_id"] = settings.ProUserId,
            };
            using var res = await http.PostAsJsonAsync(Origin + "/v1/link/start", req, cts.Token);
            var body = await Json(res);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException(Message(body) ?? $"HTTP {(int)res.StatusCode}");
            Code = Str(body?["code"]);
            pollToken = Str(body?["poll_token"]);
            // Defaults are 600 s to expiry and 5 s between polls. The interval is held to 2–30 s,
            // so 1 becomes 2 and 60 becomes 30.
            CodeExpires = now().AddSeconds(Num(body?["expires_in"]) ?? 600);
            PollEvery = TimeSpan.FromSeconds(Math.Clamp(Num(body?["interval"]) ?? 5, 2, 30));
            if (Code == null || pollToken == null)
                throw new HttpRequestException("The account service didn't give a code.");
            Status = State.Linking;
        }
        catch (Exception ex) when (!cts.IsCancellationRequested) { Fail(ex); return; }
        Changed?.Invoke();
        // Not awaited. PollLoop swallows its own cancellation.
        _ = PollLoop(cts.Token);
    }

    private async Task PollLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && Status == State.Linking)
            {
                // Waits before the first poll, so the code is shown before anything is asked.
                await Task.Delay(PollEvery, ct);
                await PollOnceAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// Poll the device code once. `State` moves: Linking (keep waiting) → Linked (token
    /// stored, we checked in), or SignedOut (expired / over limit), or stays Linking on a
    /// transient error. Returns the new `State`.
    public async Task<State> PollOnceAsync(CancellationToken ct = default)
    {
        if (Status != State.Linking || pollToken == null) return Status;
        // Checked locally so no request goes out for a code already past its expiry.
        if (CodeExpires is { } exp && now() > exp) { Expired(); return Status; }
        try
        {
            using var res = await http.PostAsJsonAsync(Origin + "/v1/link/poll",
                new JsonObject { ["poll_token"] = pollToken }, ct);
            var body = await Json(res);
            switch (res.StatusCode)
            {
                case HttpStatusCode.Accepted: return Status;            // still waiting, same rate
                // An OK without "linked" and a string token falls through to default and keeps
                // polling.
                case HttpStatusCode.OK when Str(body?["status"]) == "linked" && Str(body?["token"]) is { } token:
                    tokens.Save(token);
                    settings.AccountEmail = Str(body?["user"]?["email"]) ?? "";
                    settings.AccountUserId = Str(body?["user"]?["id"]) ?? "";
                    settings.AccountDeviceName = Str(body?["device"]?["name"]) ?? MachineName;
                    settings.Save();
                    Status = State.Linked;
                    Code = null; pollToken = null;
                    linking?.Cancel();
                    Changed?.Invoke();
                    // No token is passed here, because ct belongs to the loop just cancelled
                    // above.
                    await CheckInAsync();   // first entitlement read rides on linking
                    return Status;
                case HttpStatusCode.Gone: Expired(); return Status;
                case HttpStatusCode.Conflict:
                    DeviceLimit = true;
                    Stop("All your device places are taken: sign one out at account.torlania.example/devices, then link again.");
                    return Status;
                default:
                    Error = Message(body) ?? $"HTTP {(int)res.StatusCode}";
                    Changed?.Invoke();
                    return Status;   // unknown status → treat as still linking, keep polling
            }
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            Error = "Can't reach the account service: " + ex.Message;
            Changed?.Invoke();
            return Status;
        }
    }

    private void Expired() => Stop("The code expired. Get a new one.");

    private void Stop(string error)
    {
        linking?.Cancel();
        Status = State.SignedOut; Code = null; pollToken = null; Error = error;
        Changed?.Invoke();
    }

    /// Back out of linking (the UI's Cancel).
    public void CancelLink()
    {
        linking?.Cancel();
        linking = null;
        // StartLinkAsync also calls this; state changes only when a link is actually in progress.
        if (Status != State.Linking) return;
        Status = State.SignedOut; Code = null; pollToken = null;
        Changed?.Invoke();
    }

    /// Refresh the entitlement (while linked, and right after linking).
    /// Never blocks the cockpit: failures keep the last known `ProActive`.
    public async Task CheckInAsync(CancellationToken ct = default)
    {
        if (Status != State.Linked || tokens.Load() is not { } token) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Origin + "/v1/devices/check-in")
            {
                Content = JsonContent.Create(new JsonObject { ["app_version"] = version }),
            };
            req.Headers.Authorization = new("Bearer", token);
            using var res = await http.SendAsync(req, ct);
            var body = await Json(res);
            // Tested before the success check, because 401 signs out while other errors only
            // report.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Our place was signed out (account sign-out-all, or this place was freed while
                // the Hub was off): drop Pro for real — a stale token must not stay Pro-active.
                Forget();
                Error = "This PC was signed out of the account. Link it again to use the account's Pro.";
                Changed?.Invoke();
                return;
            }
            if (!res.IsSuccessStatusCode) throw new HttpRequestException(Message(body) ?? $"HTTP {(int)res.StatusCode}");
            var email = Str(body?["user"]?["email"]);
            if (email is { Length: > 0 } && email != settings.AccountEmail)
            {
                settings.AccountEmail = email;
                settings.Save();
            }
            (ProActive, ProExpires) = ParsePro(body?["pro"]);
            Error = null;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException) && !ct.IsCancellationRequested)
        {
            Error = "Can't reach the account service: " + ex.Message;
        }
        Changed?.Invoke();
    }

    /// Free this PC's place (the account's "Sign out"): the token stops at once, whatever the
    /// network does — a failed call to revoke is still the user's signed-out account.
    public async Task UnlinkAsync()
    {
        if (tokens.Load() is { } token)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, Origin + "/v1/auth/sign-out");
                req.Headers.Authorization = new("Bearer", token);
                // The response status is ignored: whatever the server answers, Forget runs next.
                using var res = await http.SendAsync(req);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        }
        Forget();
        Error = null;
        Changed?.Invoke();
    }

    /// Clear the API token, remembered email/place and confirmed entitlement.
    private void Forget()
    {
        tokens.Clear();
        // The token store and settings are cleared together, so the constructor won't assume
        // Linked next start.
        settings.AccountEmail = settings.AccountUserId = settings.AccountDeviceName = "";
        settings.Save();
        Status = State.SignedOut;
        ProActive = false;
        ProExpires = null;
    }

    /// Active only when `pro.active` is true; `expires_at` (ms since the epoch) gives the
    /// expiry when present. A malformed answer can't grant.
    public static (bool Active, DateTime? Expires) ParsePro(JsonNode? pro)
    {
        // Only a JSON boolean true grants; "true" as a string or 1 does not.
        if (pro is not JsonObject p || p["active"] is not JsonValue a || !a.TryGetValue<bool>(out var active) || !active)
            return (false, null);
        // Missing or non-numeric expires_at means active with no expiry. The result is UTC, e.g.
        // 1000 becomes one second past the epoch.
        if (Num(p["expires_at"]) is not { } ms) return (true, null);   // active, no expiry
        return (true, DateTime.UnixEpoch.AddMilliseconds(ms));
    }

    private static async Task<JsonNode?> Json(HttpResponseMessage res)
    {
        try
        {
            var body = await res.Content.ReadAsStringAsync();
            // An empty or unparseable body gives null, so callers fall back to "HTTP <code>".
            return body.Length > 0 ? JsonNode.Parse(body) : null;
        }
        catch (JsonException) { return null; }
    }

    private static string? Message(JsonNode? j) => Str(j?["message"]);
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    /// "This PC" — handy for finding the device later in /devices. Bounded for the name cap.
    public static string MachineName =>
        Environment.MachineName.Length is > 0 and <= 60 ? Environment.MachineName : "Torlania Hub";

    private void Fail(Exception ex)
    {
        Status = State.SignedOut; Code = null;
        Error = "Couldn't get a code: " + ex.Message;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        linking?.Cancel();
        // This disposes an injected client as well, so passing one in hands over ownership.
        http.Dispose();
    }
}
