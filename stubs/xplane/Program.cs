// Stand-in for X-Plane, the flight simulator, as the Hub's XPlaneSim reaches it: starts XPlaneStandIn.
// Usage: dotnet run --project stubs/xplane -- [udp-port] [values-file] [log-file]
// (defaults 49000, xplane-values.txt, xplane-commands.log); the web API is on 127.0.0.1:8086.
using XPlaneStub;

int port = args.Length > 0 ? int.Parse(args[0]) : 49000;
using var xp = new XPlaneStandIn(port, args.Length > 1 ? args[1] : "xplane-values.txt",
    args.Length > 2 ? args[2] : "xplane-commands.log");
xp.Start();
Console.WriteLine($"X-Plane stand-in: UDP {xp.Port}, web API http://127.0.0.1:8086/api/v2; Ctrl+C stops it");
Thread.Sleep(Timeout.Infinite);
