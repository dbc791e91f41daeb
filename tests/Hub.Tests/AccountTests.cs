/*
 * These tests run HubAccount against a fresh AccountService on a free port. ToStub points every
 * request at that service, MemoryTokenStore holds the token, and a fixed clock drives expiry.
 * Linking goes StartLinkAsync, then Approve, as the browser's button would, then PollOnceAsync.
 * stub.Seen shows which request, if any, HubAccount sent last. ProLicense is checked through its
 * static Parse with a fixed "now".
 */
using AccountStub;
using Torlania;
using Xunit;
using static Torlania.HubAccount.State;

namespace Hub.Tests;

/// The account (HubAccount) against the sign-in stand-in in stubs/account, and the Pro licence check.
public sealed class AccountTests : IAsyncLifetime
{
    /// Sends HubAccount's requests for its fixed Origin to the stand-in on this machine.
    sealed class ToStub(Uri to) : DelegatingHandler(new HttpClientHandler { UseProxy = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            r.RequestUri = new Uri(to, r.RequestUri!.PathAndQuery);
            return base.SendAsync(r, ct);
        }
    }

    /// <summary>
    /// Account(Dead) gives an account whose every request fails, which exercises the
    /// unreachable-service paths.
    /// </summary>
    static readonly Uri Dead = new("http://127.0.0.1:1/");   // nothing answers here
    AccountService stub = null!;
    AppSettings settings = null!;
    readonly MemoryTokenStore tokens = new();
    DateTime clock = DateTime.UtcNow;   // HubAccount's clock: moves only when a test moves it

    public async Task InitializeAsync()
    {
        TestHome.Fresh();
        settings = AppSettings.Load();
        // Port 0 lets the system pick a free port, so each test gets its own stub, and
        // stub.Address reads the chosen port back.
        stub = await AccountService.StartAsync();
    }

    public async Task DisposeAsync() => await stub.DisposeAsync();

    /// <summary>
    /// The settings and the token store are fields shared by every account a test makes, so a later
    /// account sees what an earlier one saved.
    /// </summary>
    HubAccount Account(Uri? to = null) => new(settings, tokens, "1.0.0", new HttpClient(new ToStub(to ?? stub.Address)), () => clock);

    // The user approves the code on the page the Hub opens (its button posts to the same address).
    async Task Approve(string code) =>
        (await new HttpClient(new ToStub(stub.Address)).PostAsync(HubAccount.LinkPage(code), null)).EnsureSuccessStatusCode();

    /// <summary>
    /// The order matters: polling before Approve gets 202 and stays Linking.
    /// </summary>
    async Task<HubAccount> LinkedAccount()
    {
        var a = Account();
        await a.StartLinkAsync();
        await Approve(a.Code!);
        await a.PollOnceAsync();
        return a;
    }

    [Fact]
    public async Task Link_ApprovedCodeLinksSavesAndChecksIn()
    {
        using var a = Account();
        await a.StartLinkAsync();
        Assert.Equal(Linking, a.Status);
        Assert.NotNull(a.Code);
        // With the clock frozen, CodeExpires is the clock plus the stub's expires_in of 600
        // seconds.
        Assert.Equal(clock.AddMinutes(10), a.CodeExpires);
        Assert.Equal(Linking, await a.PollOnceAsync());   // 202 before approval
        await Approve(a.Code!);
        Assert.Equal(Linked, await a.PollOnceAsync());
        Assert.NotNull(tokens.Load());
        var saved = AppSettings.Load();
        Assert.Equal((stub.Email, stub.UserId, HubAccount.MachineName), (saved.AccountEmail, saved.AccountUserId, saved.AccountDeviceName));
        // Linking is followed at once by a check-in, so that is the last request the stub saw.
        Assert.Equal("POST /v1/devices/check-in 200", stub.Seen[^1]);
    }

    [Fact]
    public async Task CheckIn_ProOnlyWhenSetAtTheService_401SignsOut()
    {
        using var a = await LinkedAccount();
        Assert.False(a.ProActive);
        var until = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        stub.SetPro(true, until);
        await a.CheckInAsync();
        Assert.True(a.ProActive);
        Assert.Equal(until, a.ProExpires);
        // This PC's place is freed elsewhere: the next check-in is answered 401.
        using var free = new HttpRequestMessage(HttpMethod.Post, HubAccount.Origin + "/v1/auth/sign-out") { Headers = { Authorization = new("Bearer", tokens.Load()) } };
        await new HttpClient(new ToStub(stub.Address)).SendAsync(free);
        await a.CheckInAsync();
        Assert.Equal((SignedOut, false, null), (a.Status, a.ProActive, tokens.Load()));
        Assert.Equal("", AppSettings.Load().AccountEmail);
    }

    [Fact]
    public async Task Link_IsKeptInTheSettingsFolderBetweenRuns_UntilUnlinked()
    {
        // Each start reloads the settings and uses the file-backed token store, so it reads what
        // the previous instance left on disk, as after a restart.
        HubAccount Start() => new(AppSettings.Load(), new FileTokenStore(), "1.0.0", new HttpClient(new ToStub(stub.Address)), () => clock);
        using (var first = Start())
        {
            await first.StartLinkAsync();
            await Approve(first.Code!);
            Assert.Equal(Linked, await first.PollOnceAsync());
        }
        using var second = Start();                                    // the Hub started again
        Assert.Equal((Linked, stub.Email), (second.Status, second.Email));
        await second.UnlinkAsync();
        Assert.Equal("POST /v1/auth/sign-out 204", stub.Seen[^1]);     // its token freed the place
        using var third = Start();
        Assert.Equal(SignedOut, third.Status);
    }

    [Fact]
    public async Task Refusals_ExpiredAndFullEndSignedOut_UnreachableKeepsState()
    {
        using var a = Account();
        // A zero lifetime makes the stub's expiry equal its creation time. The local clock doesn't
        // move, so the poll is still sent and the stub answers 410.
        stub.CodeLifetime = TimeSpan.Zero;   // the service lets the code lapse: 410
        await a.StartLinkAsync();
        Assert.Equal(SignedOut, await a.PollOnceAsync());
        Assert.Equal("The code expired. Get a new one.", a.Error);
        stub.CodeLifetime = TimeSpan.FromMinutes(10);
        await a.StartLinkAsync();
        // Eleven minutes is past the ten-minute code. The unchanged Seen count shows HubAccount
        // refused the code itself without polling.
        clock = clock.AddMinutes(11);   // past CodeExpires: refused here, no poll sent
        var seen = stub.Seen.Count;
        Assert.Equal(SignedOut, await a.PollOnceAsync());
        Assert.Equal(("The code expired. Get a new one.", seen), (a.Error, stub.Seen.Count));
        // The stub answers 409 when the count of other devices is at least Places; with 0 places
        // that holds even with no devices linked.
        stub.Places = 0;   // 409
        await a.StartLinkAsync();
        await Approve(a.Code!);
        Assert.Equal(SignedOut, await a.PollOnceAsync());
        Assert.True(a.DeviceLimit);
        Assert.StartsWith("All your device places are taken", a.Error);
        tokens.Save("remembered");
        settings.AccountEmail = "pilot@example.com";
        using var off = Account(Dead);
        // The request can't connect, so the saved token and email keep the account Linked, with
        // only an error shown.
        await off.CheckInAsync();
        Assert.Equal(Linked, off.Status);
        Assert.StartsWith("Can't reach the account service", off.Error);
    }

    [Fact]
    public async Task Unlink_SignsOutAnsweredOrNot_CancelStopsLinking()
    {
        using var a = await LinkedAccount();
        await a.UnlinkAsync();
        Assert.Equal("POST /v1/auth/sign-out 204", stub.Seen[^1]);
        tokens.Save("remembered");
        settings.AccountEmail = "pilot@example.com";
        using var off = Account(Dead);
        // Even when the sign-out gets no answer, the token and the saved email are cleared here.
        await off.UnlinkAsync();
        Assert.Equal((SignedOut, null, ""), (off.Status, tokens.Load(), AppSettings.Load().AccountEmail));
        await a.StartLinkAsync();
        await Approve(a.Code!);
        // The code is already approved, but after the cancel the poll ends SignedOut without
        // sending anything, so the last request stays the approval.
        a.CancelLink();
        Assert.Equal((SignedOut, null), (a.Status, a.Code));
        Assert.Equal(SignedOut, await a.PollOnceAsync());
        Assert.Equal("POST /link 200", stub.Seen[^1]);   // no poll after the cancel
    }

    [Fact]
    public async Task Pro_ParseReadsEntitlements_UnreachableStaysFree()
    {
        // Against this fixed date, an expiry of 1 July is 30 days ahead and counts as active. An
        // expiry of 1 May is 31 days past and counts as inactive. A null expiry counts as active
        // with no end. Without a "pro" entitlement the result is inactive with no date.
        var now = new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        (bool, DateTime?) Parse(string ent) => ProLicense.Parse("{\"subscriber\":{\"entitlements\":{" + ent + "}}}", now);
        Assert.Equal((true, now.AddDays(30)), Parse("\"pro\":{\"expires_date\":\"2025-07-01T00:00:00Z\"}"));
        Assert.Equal((false, now.AddDays(-31)), Parse("\"pro\":{\"expires_date\":\"2025-05-01T00:00:00Z\"}"));
        Assert.Equal((true, null), Parse("\"pro\":{\"expires_date\":null}"));
        Assert.Equal((false, null), Parse("\"other\":{}"));
        using var pro = new ProLicense(AppSettings.Load());
        // When the check fails, Active stays false and Status carries the "Couldn't check: "
        // message.
        await pro.RefreshAsync();
        Assert.False(pro.Active);
        Assert.StartsWith("Couldn't check: ", pro.Status);
    }
}
