namespace Torlania;

/// <summary>Where a host keeps a token between runs.</summary>
public interface ITokenStore
{
    /// <summary>The saved token, or null if there isn't one.</summary>
    string Load();
    void Save(string token);
    /// <summary>
    /// Removes the saved token; Load then reports none with null.
    /// </summary>
    void Clear();
}
