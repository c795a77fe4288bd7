namespace Lorvodor.Capture.App;

public static class AppSettings
{
    private const string ServerUrlKey = "server_url";

    private const string DataFolder = "Lorvodor";
    private const string OldDataFolder = "ValsaRix";

    /// The one server every install uses.
    public const string DefaultServerUrl = "https://telemetry-hub.example/";

    // There is nothing to point the tabs at, so the connection fields render disabled
    // and TrySetServerUrl refuses.
    public const bool CanChangeServer = false;

    public static string DeviceName => Environment.MachineName;

    /// <summary>
    /// Ignores any stored value; every call builds a fresh Uri from the constant.
    /// </summary>
    public static Uri ServerUrl => new(DefaultServerUrl);

    // Always false while the server is hardcoded.
    public static bool TrySetServerUrl(string value) => false;

    /// <summary>
    /// Computed once on first use of AppSettings, so any folder move happens before the first
    /// caller reads the path.
    /// </summary>
    public static string DataDirectory { get; } = DataFolderMigration.Adopt(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            OldDataFolder),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            DataFolder));
}
