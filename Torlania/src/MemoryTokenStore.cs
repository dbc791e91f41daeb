namespace Torlania;

/// An in-memory ITokenStore — the token lives only as long as the process.
public sealed class MemoryTokenStore : ITokenStore
{
    /// <summary>
    /// Nothing persists: after a restart Load returns null, so HubAccount starts SignedOut.
    /// </summary>
    private string? token;

    public string? Load() => token;

    public void Save(string t) => token = t;

    public void Clear() => token = null;
}
