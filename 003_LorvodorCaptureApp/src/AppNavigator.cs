/*
 * Chooses between the setup page and the main navigation stack, and routes later page changes
 * through one lazily built NavigationPage rooted at the MainPage from the service provider. A
 * stored preference marks setup as done once ShowMain runs, and a linked host also skips setup.
 * Attach hands it the window so that ShowMain and Push can swap the window's root page over to the
 * stack.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Lorvodor.Capture.App;

public sealed class AppNavigator
{
    private const string SetupDoneKey = "setup_done";

    private readonly IServiceProvider _services;
    private Window? _window;
    private NavigationPage? _stack;

    public AppNavigator(IServiceProvider services)
    {
        _services = services;
    }

    public static bool NeedsSetup(CaptureHost host) =>
        !host.IsLinked && !Preferences.Default.Get(SetupDoneKey, false);

    public void Attach(Window window) => _window = window;

    public Page StartPage(CaptureHost host) =>
        NeedsSetup(host) ? new SetupPage(host, this, false) : MainStack();

    /// <summary>
    /// Resolved from the container on every access, not cached here.
    /// </summary>
    private MainPage Main => _services.GetRequiredService<MainPage>();

    private NavigationPage MainStack()
    {
        if (_stack is null)
        {
            NavigationPage.SetHasNavigationBar(Main, false);
            _stack = new NavigationPage(Main)
            {
                BackgroundColor = Format.Token("AxColorBgDeep")
            };
        }
        return _stack;
    }

    public void ShowMain()
    {
        Preferences.Default.Set(SetupDoneKey, true);
        var stack = MainStack();
        // If the window still shows another page, such as setup, replacing its root is enough.
        // Otherwise the code pops the existing stack back to its root.
        if (_window is not null && _window.Page != stack)
        {
            _window.Page = stack;
            return;
        }
        if (stack.Navigation.NavigationStack.Count > 1)
            _ = stack.PopToRootAsync(true);
    }

    public void ShowSessionForm()
    {
        ShowMain();
        Main.OpenSessionForm();
    }

    public void ShowSettings() =>
        Push(new SettingsPage(_services.GetRequiredService<CaptureHost>(), this,
            _services.GetService<IDesktopIntegration>()));

    public void ShowInstruments() =>
        Push(new InstrumentsPage(_services.GetRequiredService<CaptureHost>(), this,
            _services.GetService<IImmersiveScreen>()));

    public void ShowLink() =>
        Push(new SetupPage(_services.GetRequiredService<CaptureHost>(), this, true));

    private void Push(Page page)
    {
        var stack = MainStack();
        if (_window is not null && _window.Page != stack)
            _window.Page = stack;

        // A page of the same type as the one on top is dropped, so a repeated request does not
        // stack two copies.
        if (stack.CurrentPage?.GetType() == page.GetType())
            return;

        NavigationPage.SetHasNavigationBar(page, false);
        _ = stack.PushAsync(page, true);
    }

    public static bool SendToBackground() => false;
}
