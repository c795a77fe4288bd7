namespace Lorvodor.Capture.App.WinUI;

/// <summary>
/// La aplicación WinUI que arranca Program.Main: aloja la app MAUI de MauiProgram.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
