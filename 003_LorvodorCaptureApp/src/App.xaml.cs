/*
 * Builds the app's single dark-themed window, whose first page comes from AppNavigator, and ties
 * the CaptureHost's lifetime to that window's events. The host starts when the window is created
 * and is disposed when the window is destroyed, except on Android. A background-recording service,
 * if one is registered, is attached to the host at construction.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Lorvodor.Capture.App;

public partial class App : Application
{
    private readonly CaptureHost _host;
    private readonly AppNavigator _nav;
    private bool _started;

    public App(CaptureHost host, AppNavigator nav, IServiceProvider services)
    {
        InitializeComponent();
        UserAppTheme = AppTheme.Dark;
        _host = host;
        _nav = nav;
        services.GetService<IBackgroundRecording>()?.Attach(host);
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(_nav.StartPage(_host))
        {
            Title = "Lorvodor Capture",
            Width = 420,
            Height = 780,
            MinimumWidth = 380,
            MinimumHeight = 560
        };
        window.TitleBar = new TitleBar
        {
            Title = "Lorvodor Capture",
            BackgroundColor = Format.Token("AxColorPageTop"),
            ForegroundColor = Format.Token("AxColorText2")
        };
        _nav.Attach(window);

        window.Created += async (_, _) =>
        {
            // The flag lives on the App rather than the window, so StartAsync runs at most once
            // even if CreateWindow builds another window.
            if (_started)
                return;
            _started = true;
            await _host.StartAsync();
        };

        window.Destroying += async (_, _) =>
        {
            if (OperatingSystem.IsAndroid())
                return;
            await _host.DisposeAsync();
        };

        return window;
    }
}
