/*
 * Remembers each id's last sent value and when it was sent; for HoldMs after sending, Base reports
 * that value instead of the simulator's. Expired entries stay stored but are ignored.
 */
namespace Torlania.Sim;

public sealed class PendingSettings {
    public const int HoldMs = 600;
    readonly Dictionary<int, (double V, long T)> pending = new();
    readonly Func<long> nowMs;
    public PendingSettings(Func<long>? clock = null) { nowMs = clock ?? (() => Environment.TickCount64); }
    public float Base(int id, float sim) {
        lock (pending) return pending.TryGetValue(id, out var p) && nowMs() - p.T < HoldMs ? (float)p.V : sim;
    }
    public void Sent(int id, double value) { lock (pending) pending[id] = (value, nowMs()); }
    public void Forget(int id) { lock (pending) pending.Remove(id); }
}
