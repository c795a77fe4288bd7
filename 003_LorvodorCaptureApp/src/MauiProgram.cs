#if WINDOWS
using Lorvodor.Capture.App.WinUI;
#endif
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Lorvodor.Capture.App;

/// <summary>
/// Hands credential persistence to DPAPI, so the device token never lands on disk
/// in clear. Protection is scoped to the current Windows user.
/// </summary>
public sealed class DpapiCredentialStore(string directory) : ICredentialStore
{
    /// <summary>
    /// Binds our ciphertext to this application. DPAPI already binds it to the user;
    /// the entropy keeps some other program running as the same user from unprotecting
    /// it without knowing where it lives.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(nameof(Lorvodor) + " device token");

    /// <summary>
    /// The token file sits directly in the given directory; Save creates that directory, so Load
    /// and Save may run before it exists.
    /// </summary>
    private readonly string _path = Path.Combine(directory, "device-token.bin");

    public string? LoadDeviceToken()
    {
        // No file means no enrolment yet; callers get null, the same as an unreadable token.
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            // Unprotect needs the same entropy and scope used by Save, or it throws and the token
            // reads as absent.
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        catch (CryptographicException)
        {
            // Protected under a different user or machine. Treat it as no token and let
            // the user enrol again rather than leaving the app stuck on a bad secret.
            return null;
        }
    }

    public void SaveDeviceToken(string? token)
    {
        if (token is null)
        {
            // Passing null signs the device out by removing the file; File.Delete does nothing
            // when the file is already gone.
            File.Delete(_path);
            return;
        }

        // Path.GetDirectoryName cannot be null here because _path always has the directory part
        // from Path.Combine.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
    }
}

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        CrashLog.Install();
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // One store instance is shared, so CaptureHost and everything else read and write the same
        // token file.
        builder.Services.AddSingleton<ICredentialStore>(_ => new DpapiCredentialStore(AppSettings.DataDirectory));

        builder.Services.AddSingleton(sp => new CaptureHost(
            new CaptureOptions
            {
                DataDirectory = AppSettings.DataDirectory,
                ApiBaseUrl = AppSettings.ServerUrl,
                DeviceName = AppSettings.DeviceName,
            },
            sp.GetRequiredService<ICredentialStore>(),
            sp.GetRequiredService<ILoggerFactory>()));

        builder.Services.AddSingleton<AppNavigator>();

        builder.Services.AddSingleton<MainPage>();

#if WINDOWS
        // Cursors must be installed before any window is built; see WindowsDesktop.
        WindowsDesktop.UseHandCursorOnClickables();

        // The same object serves both as desktop integration and as the immersive screen.
        var desktop = new WindowsDesktop();
        // Both interfaces are registered against the same instance so the window attached below is
        // the one the immersive screen controls.
        builder.Services.AddSingleton<IDesktopIntegration>(desktop);
        builder.Services.AddSingleton<IImmersiveScreen>(desktop);

        builder.ConfigureLifecycleEvents(events =>
        {
            events.AddWindows(windows => windows.OnWindowCreated(window =>
            {
                // Services are resolved inside the callback because the container only exists
                // after Build returns.
                var services = IPlatformApplication.Current!.Services;
                desktop.Attach(
                    window,
                    services.GetRequiredService<CaptureHost>(),
                    () => services.GetRequiredService<AppNavigator>().ShowSessionForm());
            }));
        });
#endif

        return builder.Build();
    }
}
