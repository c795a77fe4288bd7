using Lorvodor.Capture.App.Auth;
using Lorvodor.Capture.App.Models;
using Lorvodor.Capture.App.Services;

namespace Lorvodor.Capture.App;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Fixed five-second limit this screen waits for data to arrive.
    /// </summary>
    static readonly TimeSpan DataWait = TimeSpan.FromSeconds(5);
}
