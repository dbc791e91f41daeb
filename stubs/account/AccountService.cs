// Stand-in for the Torlania account service: the sign-in service HubAccount links this PC with at its
// fixed Origin. It issues device codes and poll tokens, shows the /link page where the signed-in user
// approves a code in the browser, answers polls (202 waiting, 200 linked, 410 expired, 409 no place left),
// hands out device tokens, answers check-ins (401 for a token signed out) and signs out.
// Its one account has no Pro; only a caller's own SetPro turns it on.
// Run: dotnet run --project stubs/account -- [port]   (http://127.0.0.1:port, default 8787)
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace AccountStub;

public sealed class AccountService : IAsyncDisposable
{
    sealed class Pending { public string Code = "", InstallId = "", Name = ""; public DateTime Expires; public bool Approved; }

    private readonly WebApplication app;
    private readonly object gate = new();
    private readonly Dictionary<string, Pending> pending = new();                 // by poll token
    private readonly Dictionary<string, (string InstallId, string Name)> devices = new(); // by device token
    private bool pro;
    private DateTime? proExpires;

    public string Email { get; } = "pilot@example.com";
    public string UserId { get; } = "usr_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
    /// <summary>How many devices the account may link.</summary>
    public int Places { get; set; } = 3;
    public TimeSpan CodeLifetime { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>Every request as "METHOD path status", in order.</summary>
    public List<string> Seen { get; } = new();
    public Uri Address => new(app.Urls.First());

    private AccountService(int port)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        app = b.Build();
        app.Use((ctx, next) =>
        {
            ctx.Response.OnStarting(() => { lock (gate) Seen.Add($"{ctx.Request.Method} {ctx.Request.Path} {ctx.Response.StatusCode}"); return Task.CompletedTask; });
            return next(ctx);
        });
        app.MapPost("/v1/link/start", async (HttpRequest r) =>
        {
            var dev = (await JsonNode.ParseAsync(r.Body))?["device"];
            if ((string?)dev?["install_id"] is not { Length: > 0 } install) return Message(400, "A device needs its install id.");
            var p = new Pending { Code = NewCode(), InstallId = install, Name = (string?)dev["name"] ?? "Hub", Expires = DateTime.UtcNow + CodeLifetime };
            var pollToken = Token();
            lock (gate) pending[pollToken] = p;
            return Results.Json(new JsonObject { ["code"] = p.Code, ["poll_token"] = pollToken, ["expires_in"] = CodeLifetime.TotalSeconds, ["interval"] = 5 });
        });
        // The page the Hub opens: the signed-in user approves the code with its button (a POST to the same URL).
        app.MapGet("/link", (string? code) => Results.Content(
            $"<p>Signed in as {Email}</p><form method=post><p>Code: {WebUtility.HtmlEncode(code)}</p><button>Link this device</button></form>", "text/html"));
        app.MapPost("/link", (string? code) =>
        {
            lock (gate)
            {
                var p = pending.Values.FirstOrDefault(x => x.Code == code && DateTime.UtcNow <= x.Expires);
                if (p == null) return Results.Content("<p>That code isn't valid any more.</p>", "text/html", statusCode: 404);
                p.Approved = true;
                return Results.Content("<p>Done: go back to the Hub.</p>", "text/html");
            }
        });
        app.MapPost("/v1/link/poll", async (HttpRequest r) =>
        {
            var pollToken = (string?)(await JsonNode.ParseAsync(r.Body))?["poll_token"] ?? "";
            lock (gate)
            {
                if (!pending.TryGetValue(pollToken, out var p) || DateTime.UtcNow > p.Expires)
                {
                    pending.Remove(pollToken);
                    return Message(410, "The code expired.");
                }
                if (!p.Approved) return Results.Json(new JsonObject { ["status"] = "pending" }, statusCode: 202);
                pending.Remove(pollToken);
                // A PC linking again takes back its own place.
                if (devices.Count(d => d.Value.InstallId != p.InstallId) >= Places) return Message(409, "All device places are taken.");
                foreach (var old in devices.Where(d => d.Value.InstallId == p.InstallId).ToList()) devices.Remove(old.Key);
                var token = Token();
                devices[token] = (p.InstallId, p.Name);
                return Results.Json(new JsonObject { ["status"] = "linked", ["token"] = token, ["user"] = User(), ["device"] = new JsonObject { ["name"] = p.Name } });
            }
        });
        app.MapPost("/v1/devices/check-in", (HttpRequest r) =>
        {
            lock (gate)
            {
                if (!devices.ContainsKey(Bearer(r))) return Message(401, "This device is signed out.");
                var p = new JsonObject { ["active"] = pro };
                if (pro && proExpires is { } e) p["expires_at"] = (long)(e - DateTime.UnixEpoch).TotalMilliseconds;
                return Results.Json(new JsonObject { ["user"] = User(), ["pro"] = p });
            }
        });
        app.MapPost("/v1/auth/sign-out", (HttpRequest r) =>
        {
            lock (gate) return devices.Remove(Bearer(r)) ? Results.NoContent() : Message(401, "This device is signed out.");
        });
    }

    public static async Task<AccountService> StartAsync(int port = 0)
    {
        var s = new AccountService(port);
        await s.app.StartAsync();
        return s;
    }

    /// <summary>Pro on the account, as a purchase on the account site would set it.</summary>
    public void SetPro(bool active, DateTime? expires = null) { lock (gate) (pro, proExpires) = (active, expires); }

    private JsonObject User() => new() { ["id"] = UserId, ["email"] = Email };
    private static IResult Message(int status, string text) => Results.Json(new JsonObject { ["message"] = text }, statusCode: status);
    private static string Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";
    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
    private static string NewCode() =>
        string.Concat(Enumerable.Range(0, 8).Select(i => (i == 4 ? "-" : "") + "BCDFGHJKLMNPQRSTVWXZ"[RandomNumberGenerator.GetInt32(20)]));

    public ValueTask DisposeAsync() => app.DisposeAsync();

    public static async Task Main(string[] args)
    {
        var s = await StartAsync(args.Length > 0 ? int.Parse(args[0]) : 8787);
        Console.WriteLine("Account stand-in on " + s.Address);
        await s.app.WaitForShutdownAsync();
    }
}
