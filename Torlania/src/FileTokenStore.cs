namespace Torlania;

/// An ITokenStore kept in one file in the settings folder, so the account link outlasts a restart.
public sealed class FileTokenStore : ITokenStore
{
    /// <summary>
    /// Beside settings.json; without it Load returns null, so HubAccount starts SignedOut.
    /// </summary>
    private static string FilePath => Path.Combine(AppSettings.Folder, "account.token");

    public string? Load() => File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;

    public void Save(string t) => File.WriteAllText(FilePath, t);

    public void Clear() => File.Delete(FilePath);
}
