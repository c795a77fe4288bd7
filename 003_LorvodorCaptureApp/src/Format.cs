/*
 * Text formatting for times and devices, plus lookups of colors and sizes in the app's resource
 * dictionary.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Lorvodor.Capture.App;

public static class Format
{
    public static string ThisDevice =>
        OperatingSystem.IsAndroid() ? "este teléfono" : "este PC";

    /// <summary>
    /// For example, 83456 ms gives 1:23.456.
    /// </summary>
    public static string LapTime(int ms) =>
        $"{ms / 60000}:{ms % 60000 / 1000:00}.{ms % 1000:000}";

    public static string Delta(int ms) => $"+{ms / 1000}.{ms % 1000:000}";

    /// <summary>
    /// Throws if the key is missing or holds another type.
    /// </summary>
    public static Color Token(string key) => (Color)Application.Current!.Resources[key];
    public static double Size(string key) => (double)Application.Current!.Resources[key];
}
