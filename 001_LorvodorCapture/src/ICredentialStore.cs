namespace Lorvodor.Capture;

/// <summary>
/// Where the per-device opaque bearer token lives across restarts.
/// </summary>
public interface ICredentialStore
{
    /// <summary>The stored device token, or null when not linked.</summary>
    string? LoadDeviceToken();

    /// <summary>Store (or overwrite) the device token; null forgets it.</summary>
    void SaveDeviceToken(string? token);
}
