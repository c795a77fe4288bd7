namespace Lorvodor.Capture.App;

/// <summary>
/// La grabación en segundo plano, enganchada al host de captura.
/// </summary>
public interface IBackgroundRecording
{
    /// <summary>
    /// Called with the host once it exists, so recording can continue while the window is hidden.
    /// </summary>
    void Attach(CaptureHost host);
}

/// <summary>
/// Integración con el escritorio: iniciar junto con el sistema.
/// </summary>
public interface IDesktopIntegration
{
    /// <summary>
    /// Setting true registers the app to run at sign-in; false removes that registration.
    /// </summary>
    bool StartsWithSystem { get; set; }
}

/// <summary>
/// Los iconos de la interfaz.
/// </summary>
public enum IconKind
{
    None,
    Settings,
    Back,
    Check,
    Upload,
    Info,
}
