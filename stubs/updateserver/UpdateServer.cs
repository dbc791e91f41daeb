// Stand-in for the update web server: the HTTPS site HubUpdates reads the update file from (the channel's
// stable.json / beta.json, or the settings' UpdateUrl) and downloads the update ZIP from. A static file server
// on this machine (Kestrel) serving one folder as it is, Range requests included (resumed downloads), under a
// certificate it makes for localhost at each start.
// Run: dotnet run --project stubs/updateserver -- <folder> [port]   (https://localhost:port/, default 8443);
// it writes its certificate to <folder>.pem, for SSL_CERT_FILE or the CurrentUser Root store.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

namespace UpdateServerStub;

public sealed class UpdateServer : IAsyncDisposable
{
    private readonly WebApplication app;

    /// <summary>The server's certificate (without its key), for the client to trust.</summary>
    public X509Certificate2 Certificate { get; }
    public Uri Address { get; }
    /// <summary>Every request as "METHOD path status", in order.</summary>
    public List<string> Seen { get; } = new();

    private UpdateServer(WebApplication app, X509Certificate2 cert)
    {
        this.app = app;
        Certificate = X509CertificateLoader.LoadCertificate(cert.RawData);
        Address = new Uri($"https://localhost:{new Uri(app.Urls.First()).Port}/");
    }

    public static async Task<UpdateServer> StartAsync(string folder, int port = 0)
    {
        var cert = MakeCertificate();
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
        var app = b.Build();
        UpdateServer? self = null;
        app.Use((ctx, next) =>
        {
            ctx.Response.OnStarting(() =>
            {
                lock (self!.Seen) self.Seen.Add($"{ctx.Request.Method} {ctx.Request.Path} {ctx.Response.StatusCode}");
                return Task.CompletedTask;
            });
            return next();
        });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)), ServeUnknownFileTypes = true });
        await app.StartAsync();
        return self = new UpdateServer(app, cert);
    }

    /// <summary>Self-signed, for the name localhost and 127.0.0.1, for serving only.</summary>
    private static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(names.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    public static async Task Main(string[] args)
    {
        var folder = args.Length > 0 ? args[0] : ".";
        await using var server = await StartAsync(folder, args.Length > 1 ? int.Parse(args[1]) : 8443);
        var pem = Path.GetFullPath(folder).TrimEnd('/') + ".pem";
        File.WriteAllText(pem, server.Certificate.ExportCertificatePem());
        Console.WriteLine($"Serving {Path.GetFullPath(folder)} at {server.Address} (certificate: {pem}); Ctrl+C stops");
        await Task.Delay(Timeout.Infinite);
    }
}
