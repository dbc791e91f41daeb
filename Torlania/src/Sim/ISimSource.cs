namespace Torlania.Sim;

/// <summary>One simulator event, fired either for reading (snapshot
/// mapping) or writing (Send).</summary>
public sealed record SimAction(string Event, uint Data, string Description)
{
    /// <summary>
    /// Optional, and null unless an object initializer or with-expression sets it. Because it is
    /// init-only, it stays fixed after construction, like the positional members. It is not part of
    /// the constructor, so two actions with equal Event, Data and Description still differ in
    /// record equality when their SetVar values differ.
    /// </summary>
    public string? SetVar { get; init; }
    /// <summary>
    /// Units that go with SetVar. It defaults to "number" whenever an initializer leaves it out.
    /// </summary>
    public string SetUnits { get; init; } = "number";
}

/// <summary>A simulator backend: owns its connection lifecycle and is
/// polled for the shared SimSnapshot by the host.</summary>
public interface ISimSource : IDisposable
{
    /// <summary>Short identifier of the backend.</summary>
    string Name { get; }

    /// <summary>True while the simulator connection is live.</summary>
    bool Connected { get; }

    /// <summary>Human-readable connection state for the UI.</summary>
    string State { get; }

    /// <summary>Fired when Connected/State changes.</summary>
    event Action StateChanged;

    /// <summary>Open the simulator connection.</summary>
    void Start();

    /// <summary>The most recent snapshot.</summary>
    SimSnapshot Latest();

    /// <summary>Write a simulator event.</summary>
    void Send(SimAction action);

    /// <summary>Load a flight plan into the simulator.
    /// Default: no-op.</summary>
    void LoadFlightPlan(IReadOnlyList<PlanPoint> points) { }

    /// <summary>Did the plan load, in which simulator, and why not?
    /// Default: Unsupported, with the lower-cased name (dashes removed)
    /// as the simulator.</summary>
    Task<(PlanLoadStatus status, string simulator, string detail)>
        PlanLoadedAsync() =>
        Task.FromResult((PlanLoadStatus.Unsupported,
                         Name.ToLowerInvariant().Replace("-", ""), ""));

    /// <summary>Offer the route without navigating to it.
    /// Default: no-op.</summary>
    void OfferFlightPlan(IReadOnlyList<PlanPoint> points) { }

    /// <summary>Request/response read of the given kind. Returns null when
    /// unsupported; the caller falls back to local data.</summary>
    Task<byte[]?> QueryAsync(int kind, string[] args) => Task.FromResult<byte[]?>(null);
}
