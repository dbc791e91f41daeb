using System.Globalization;
using System.Text;

namespace Torlania.Sim;

/// <summary>
/// Watches the transfer of one plan to the sim. Every write of a plan makes one new attempt, and
/// OutcomeAsync waits for that attempt to be settled by what the sim does, or for the wait to run out.
/// </summary>
public sealed class PlanLoadTracker
{
    private sealed class Attempt
    {
        public uint? SendId;
        // the completion, not empty strings, is the flag that it is settled, because the answer code
        //  for silence is the empty string itself
        public readonly TaskCompletionSource<(PlanLoadStatus Status, string Detail)> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public PlanLoadStatus Now = PlanLoadStatus.NoSim;
    }

    private readonly object gate = new();
    private Attempt? last;

    /// <summary>The plan arrived over the wire, settling whatever a previous attempt was still waiting on.</summary>
    public void Received(int count)
    {
        lock (gate)
        {
            // Settles the old attempt so its waiter gets an answer now instead of at timeout; this
            // does nothing if it was already settled.
            last?.Done.TrySetResult((PlanLoadStatus.Unconfirmed, "replaced by a newer plan"));
            last = new Attempt();
            // a plan of fewer than two points is refused at once
            if (count < 2) Finish(last, PlanLoadStatus.TooShort, "");
        }
    }

    /// <summary>The plan was sent to the sim under this send id; the attempt now waits for its answer.</summary>
    public void Issued(uint? sendId)
    {
        lock (gate)
        {
            // An attempt already settled, such as a too-short plan, stays settled instead of
            // turning Pending.
            if (last is null || last.Done.Task.IsCompleted) return;
            last.SendId = sendId;
            last.Now = PlanLoadStatus.Pending;
        }
    }

    /// <summary>The sim refused a call. The send id ties this back to the attempt that wrote the plan.</summary>
    public bool Rejected(uint sendId, uint code)
    {
        lock (gate)
        {
            // A stale send id, no attempt, or an attempt never issued all fail this match and
            // return false.
            if (last?.SendId != sendId) return false;
            Finish(last!, PlanLoadStatus.Rejected, code.ToString(CultureInfo.InvariantCulture));
            return true;
        }
    }

    /// <summary>The plugin's answer to a plan load, keyed by the same send id the event carried.</summary>
    public bool Report(uint sendId, PlanLoadStatus status, string detail)
    {
        lock (gate)
        {
            if (last?.SendId != sendId) return false;
            Finish(last!, status, detail);
            return true;
        }
    }

    /// <summary>A write that could not even be asked: no sim, a control without a plan.</summary>
    public void Failed(string detail) { lock (gate) if (last is not null) Finish(last, PlanLoadStatus.Rejected, detail); }

    /// <summary>The read-back settled that the plan is onboard, which settles any attempt that was
    /// still waiting on it.</summary>
    public void Activated() { lock (gate) if (last is not null && last.Now == PlanLoadStatus.Pending) Finish(last, PlanLoadStatus.Loaded, ""); }

    // sets the attempt's outcome, and therefore the answer a device still waiting on it gets at once
    private static void Finish(Attempt a, PlanLoadStatus s, string detail)
    {
        a.Now = s;
        a.Done.TrySetResult((s, detail));
    }

    /// <summary>What the device hears: the attempt's outcome once settled; if the wait runs out first,
    /// a load still pending is Unconfirmed, anything else its current status.</summary>
    public async Task<(PlanLoadStatus Status, string Detail)> OutcomeAsync(TimeSpan wait)
    {
        Attempt? a;
        // Only the reference is taken under the lock, since awaiting inside a lock is not allowed;
        // a later Received does not swap the attempt being waited on.
        lock (gate) a = last;
        if (a is null) return (PlanLoadStatus.None, "");
        await Task.WhenAny(a.Done.Task, Task.Delay(wait)).ConfigureAwait(false);
        // Done is only ever given a result, never faulted, so Result neither blocks nor throws
        // here.
        if (a.Done.Task.IsCompleted) return a.Done.Task.Result;
        // On timeout an attempt never issued still reads NoSim, not Unconfirmed.
        lock (gate) return (a.Now == PlanLoadStatus.Pending ? PlanLoadStatus.Unconfirmed : a.Now, "");
    }

    /// <summary>The answer written back: status, simulator, detail, each on its own line.</summary>
    public static byte[] Answer(PlanLoadStatus status, string simulator, string detail)
        => Encoding.ASCII.GetBytes($"{status.ToString().ToLowerInvariant()}\n{simulator}\n{detail}");
}
