/*
 * Refresh requests are queued onto the UI thread, Tick refreshes with false where requests pass
 * true, and page, top-block or display changes all reposition the top block the same way.
 */
using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Lorvodor.Capture.App;

public partial class MainPage : ContentPage
{
    private void RequestRefresh()
    {
        // Queues the refresh on the UI thread and returns at once, so any thread can request it.
        MainThread.BeginInvokeOnMainThread(() => Refresh(true));
    }

    private bool Tick()
    {
        Refresh(false);
        return true;
    }

    private void OnPageSizeChanged(object sender, EventArgs e)
    {
        PlaceTopBlock(false);
    }

    private void OnTopBlockSizeChanged(object sender, EventArgs e)
    {
        PlaceTopBlock(false);
    }

    private void OnDisplayChanged(object sender, EventArgs e)
    {
        PlaceTopBlock(false);
    }
}
