namespace Lorvodor.Capture.App;

/// <summary>
/// Ajustes: conexión con la PlayStation, arranque con Windows, cuenta y
/// servidor al que se conecta la app.
/// </summary>
public partial class SettingsPage : ContentPage
{
}
