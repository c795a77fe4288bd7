/*
 * On Windows, shifts a ScrollView's right edge out over its parent layout's right padding and
 * moves that padding inside the scroll, so the scrollbar sits at the layout's edge.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Lorvodor.Capture.App;

public static class ScrollGutter
{
    public static void Apply(ScrollView scroll)
    {
        if (!OperatingSystem.IsWindows())
            return;

        Update(scroll);
        // The inset comes from the parent, so it is recomputed on reparenting.
        scroll.ParentChanged += (_, _) => Update(scroll);
    }

    private static void Update(ScrollView scroll)
    {
        var inset = (scroll.Parent as Layout)?.Padding.Right ?? 0;
        scroll.Margin = new Thickness(0, 0, -inset, 0);
        scroll.Padding = new Thickness(0, 0, inset, 0);
    }
}
