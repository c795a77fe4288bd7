/*
 * Windows-only desktop behaviour for the capture app. Attach binds a WinUI window and the capture
 * host, builds the tray icon, refreshes its tooltip every second and rebuilds its menu from the
 * host's capture status, and hides the window on minimize so only the tray remains.
 * StartsWithSystem reads and writes a per-user Run registry value that relaunches the program with
 * TrayArgument, which hides the window on its first activation. Enter and Exit switch the
 * full-screen presenter, an Escape handler and the display-required execution state, and Exit
 * undoes each of them. The menu and tooltip dereference _host with !, so Attach must run before
 * they are used.
 */
using System.Runtime.InteropServices;
using Lorvodor.Core.Recording;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using WinRT.Interop;

namespace Lorvodor.Capture.App.WinUI;

/// <summary>
/// Lo propio de Windows: la bandeja del sistema, "iniciar con Windows" y la ventana
/// ocupando toda la pantalla.
/// </summary>
public sealed class WindowsDesktop : IDesktopIntegration, IImmersiveScreen
{
    /// <summary>
    /// Per-user Windows Run key; Windows launches the values under it when the user signs in.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "LorvodorCapture";

    /// <summary>
    /// Con esto el programa sale sin ventana, solo en la bandeja: la ventana se
    /// esconde la primera vez que se activa.
    /// </summary>
    public const string TrayArgument = "--bandeja";
    /// <summary>
    /// Preference flag set the first time the tray balloon is shown, so the hint appears only once
    /// across runs.
    /// </summary>
    private const string TrayHintShownKey = "tray_hint_shown";

    private Microsoft.UI.Xaml.Window? _window;
    private AppWindow? _appWindow;
    /// <summary>
    /// Native window handle, shared by the tray icon and SetForegroundWindow.
    /// </summary>
    private nint _hwnd;
    private TrayIcon? _tray;
    private CaptureHost? _host;
    private Action? _askToRecord;
    /// <summary>
    /// Set by Enter and cleared by Exit; Escape only leaves full screen while it is non-null.
    /// </summary>
    private Action? _leaveImmersive;

    // ES_CONTINUOUS | ES_DISPLAY_REQUIRED: mientras dura la pantalla completa, el
    // sistema no puede apagar ni bloquear la pantalla.
    private const uint EsContinuous = 0x80000000;
    private const uint EsDisplayRequired = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    public bool StartsWithSystem
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            // True only when the value exists and is a string; a missing key gives null and
            // therefore false.
            return key?.GetValue(RunValue) is string;
        }
        set
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
            // CreateSubKey opens the key or creates it, so the setter also works on a fresh
            // profile; turning the option off deletes the value and does nothing if it is absent.
            if (!value)
            {
                key.DeleteValue(RunValue, throwOnMissingValue: false);
                return;
            }

            // The path is quoted so spaces in it survive, and the appended tray argument makes the
            // automatic launch start hidden in the tray.
            key.SetValue(RunValue, $"\"{Environment.ProcessPath}\" {TrayArgument}");
        }
    }

    /// <summary>
    /// MAUI no expone el cursor de mano: se pone en el handler de cada vista
    /// pulsable fijando por reflexión la propiedad protected ProtectedCursor.
    /// </summary>
    public static void UseHandCursorOnClickables()
    {
        System.Reflection.PropertyInfo? cursorProperty = typeof(Microsoft.UI.Xaml.UIElement).GetProperty(
            "ProtectedCursor",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // If reflection cannot find the property, no mapping is added and every view keeps the
        // default cursor.
        if (cursorProperty == null)
        {
            return;
        }

        Microsoft.Maui.PropertyMapperExtensions.AppendToMapping(Microsoft.Maui.Handlers.ViewHandler.ViewMapper, "HandCursor", (handler, view) =>
        {
            // A view qualifies when it is a Button or has at least one TapGestureRecognizer; other
            // views are left untouched.
            if (view is Microsoft.Maui.Controls.Button || view is Microsoft.Maui.Controls.View { GestureRecognizers: var gestures } && gestures.OfType<Microsoft.Maui.Controls.TapGestureRecognizer>().Any())
            {
                if (handler.PlatformView is Microsoft.UI.Xaml.UIElement element)
                {
                    cursorProperty.SetValue(element, InputSystemCursor.Create(InputSystemCursorShape.Hand));
                }
            }
        });
    }

    public void Attach(Microsoft.UI.Xaml.Window window, CaptureHost host, Action askToRecord)
    {
        _window = window;
        _host = host;
        _askToRecord = askToRecord;
        _hwnd = WindowNative.GetWindowHandle(window);
        // The AppWindow is reached through the window id derived from the native handle.
        _appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_hwnd));

        string iconPath = Path.Combine(AppContext.BaseDirectory, "lorvodor.ico");
        // Prefers lorvodor.ico and falls back to appicon.ico; when neither exists, SetIcon is
        // skipped, but the tray still receives the fallback path.
        if (!File.Exists(iconPath))
        {
            iconPath = Path.Combine(AppContext.BaseDirectory, "appicon.ico");
        }

        if (File.Exists(iconPath))
        {
            _appWindow.SetIcon(iconPath);
        }

        StyleTitleBarButtons();
        _tray = new TrayIcon(_hwnd, iconPath, "Lorvodor Capture");
        _tray.Clicked += Restore;
        _tray.BalloonClicked += Restore;
        _tray.MenuItems = BuildMenu;
        _appWindow.Changed += OnAppWindowChanged;

        // The tray icon is disposed when the window closes, as well as in Quit.
        window.Closed += (_, _) => _tray?.Dispose();
        // This timer runs on the window's dispatcher queue and re-reads the capture status each
        // second to keep the tooltip current.
        var ticker = window.DispatcherQueue.CreateTimer();
        ticker.Interval = TimeSpan.FromSeconds(1);
        ticker.Tick += (_, _) => _tray?.SetTooltip(TooltipText());
        ticker.Start();

        if (Environment.GetCommandLineArgs().Contains(TrayArgument))
        {
            // The handler unsubscribes itself, so only the first activation hides the window and
            // later ones show it normally.
            window.Activated += HideOnFirstActivation;
        }
    }

    private void HideOnFirstActivation(object sender, WindowActivatedEventArgs args)
    {
        _window!.Activated -= HideOnFirstActivation;
        _appWindow!.Hide();
    }

    private void StyleTitleBarButtons()
    {
        if (_appWindow == null || !AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }

        AppWindowTitleBar titleBar = _appWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = Format.Token("AxColorText2").ToWindowsColor();
        titleBar.ButtonInactiveForegroundColor = Format.Token("AxColorText3").ToWindowsColor();
        titleBar.ButtonHoverBackgroundColor = Format.Token("AxColorSurfaceSolid").ToWindowsColor();
        titleBar.ButtonHoverForegroundColor = Format.Token("AxColorText1").ToWindowsColor();
        titleBar.ButtonPressedBackgroundColor = Format.Token("AxColorSurfaceSolid").ToWindowsColor();
        titleBar.ButtonPressedForegroundColor = Format.Token("AxColorText1").ToWindowsColor();
    }

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Minimizing surfaces as a presenter or size change; every other kind of change is
        // ignored.
        if (!args.DidPresenterChange && !args.DidSizeChange)
        {
            return;
        }

        if (sender.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized })
        {
            // The balloon is shown at most once, guarded by the stored preference flag.
            sender.Hide(); // Minimizado: fuera del escritorio, solo queda la bandeja del sistema.
            if (!Preferences.Default.Get(TrayHintShownKey, false))
            {
                Preferences.Default.Set(TrayHintShownKey, true);
                _tray?.ShowBalloon(
                    "Lorvodor Capture sigue funcionando",
                    "Está aquí, en la bandeja. Sigue grabando y subiendo; haz clic en el ícono para abrirla.");
            }
        }
    }

    private void Restore()
    {
        if (_appWindow == null)
        {
            return;
        }

        _appWindow.Show();
        // Show alone would leave a minimized window minimized, so its presenter is restored as
        // well.
        if (_appWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } minimized)
        {
            minimized.Restore();
        }

        _window?.Activate();
        SetForegroundWindow(_hwnd);
    }

    private IReadOnlyList<TrayIcon.MenuItem> BuildMenu()
    {
        // The status is read each time the menu is built, so the items match the current
        // connection and recording state.
        ConnectionStatus status = _host!.Capture.GetStatus();
        bool recording = status.Recording.IsRecording;

        // While recording, the menu offers stop; otherwise the record item is enabled only when
        // connected.
        return new[]
        {
            new TrayIcon.MenuItem("Abrir Lorvodor Capture", Enabled: true, Action: Restore, DefaultItem: true),
            null,
            recording
                ? new TrayIcon.MenuItem("Detener grabación", Enabled: true, Action: () => _host.StopRecording())
                : new TrayIcon.MenuItem(
                    status.Connected ? "Grabar…" : "Grabar (esperando la PlayStation)",
                    Enabled: status.Connected,
                    Action: AskToRecord),
            null,
            new TrayIcon.MenuItem("Salir", Enabled: true, Action: Quit),
        };
    }

    private void AskToRecord()
    {
        // The window is shown and brought forward before the callback runs.
        Restore();
        _askToRecord?.Invoke();
    }

    private string TooltipText()
    {
        ConnectionStatus status = _host!.Capture.GetStatus();
        RecordingStatus recording = status.Recording;
        // Example: recording lap 3 with 2 laps saved gives "Lorvodor Capture · Grabando · vuelta 3
        // · 2 guardadas".
        string summary = recording.IsRecording
            ? $"Grabando · vuelta {recording.CurrentLapNumber} · {recording.LapsRecorded} guardadas"
            : status.Connected ? "Lista para grabar"
            : "Esperando la PlayStation";
        return $"Lorvodor Capture · {summary}";
    }

    private void Quit()
    {
        // The tray is disposed first; then the first MAUI window is closed, or the application
        // quits if there is none.
        _tray?.Dispose();
        Microsoft.Maui.Controls.Window? window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        if (window != null)
        {
            Microsoft.Maui.Controls.Application.Current!.CloseWindow(window);
        }
        else
        {
            Microsoft.Maui.Controls.Application.Current?.Quit();
        }
    }

    public void Enter(Action leave)
    {
        _leaveImmersive = leave;
        _appWindow?.SetPresenter(AppWindowPresenterKind.FullScreen);
        if (_window?.Content is UIElement content)
        {
            // Removing before adding keeps repeated Enter calls from subscribing the handler
            // twice.
            content.KeyDown -= OnImmersiveKeyDown;
            content.KeyDown += OnImmersiveKeyDown;
        }

        // Keeps the display on and unlocked until Exit resets the state.
        SetThreadExecutionState(EsContinuous | EsDisplayRequired);
    }

    public void Exit()
    {
        _leaveImmersive = null;
        if (_window?.Content is UIElement content)
        {
            content.KeyDown -= OnImmersiveKeyDown;
        }

        // Switches back to the overlapped presenter only if the window is still full screen.
        if (_appWindow?.Presenter.Kind == AppWindowPresenterKind.FullScreen)
        {
            _appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
        }

        // Passing only ES_CONTINUOUS clears the display requirement that Enter set.
        SetThreadExecutionState(EsContinuous);
    }

    private void OnImmersiveKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == global::Windows.System.VirtualKey.Escape && _leaveImmersive is { } leave)
        {
            // The key is marked handled before the callback runs, so Escape is not processed
            // further.
            e.Handled = true;
            leave();
        }
    }
}
