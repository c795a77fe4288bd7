// Stand-in for DpapiCredentialStore, which needs Windows' DPAPI: it keeps the device token in
// memory for the life of the process, so the example and the tests can link a device off Windows.
namespace Lorvodor.Capture;

public sealed class InMemoryCredentialStore : ICredentialStore
{
    private string? _token;

    public string? LoadDeviceToken() => _token;

    public void SaveDeviceToken(string? token) => _token = token;
}
