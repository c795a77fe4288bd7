/*
 * Puts an icon in the Windows notification area for an existing window and turns its notifications
 * into .NET events and a popup menu. The constructor loads the icon, subclasses the window so
 * WindowProc sees the tray's callback message, adds the icon and switches it to version 4
 * behaviour. SetTooltip and ShowBalloon then modify that same icon, found by window handle and id.
 * Clicks raise Clicked, a balloon click raises BalloonClicked, and a context-menu request builds a
 * menu from MenuItems and runs the chosen entry's Action. Dispose removes the icon and the
 * subclass and frees a loaded icon; the setters do nothing afterwards.
 */
using System.Runtime.InteropServices;

namespace Lorvodor.Capture.App.WinUI;

/// <summary>
/// El ícono de la bandeja del sistema (área de notificación), con su tooltip, su menú y el
/// globo de aviso. Win32 puro: Shell_NotifyIcon sobre la ventana de la app, cuyos mensajes se
/// leen subclasificándola.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>A menu entry; <see cref="DefaultItem"/> shows in bold, as double-click would pick it.</summary>
    public sealed record MenuItem(string Text, bool Enabled, Action Action, bool DefaultItem = false);

    /// <summary>
    /// Together with the window handle, this id names the icon in every Shell_NotifyIcon call.
    /// </summary>
    private const int IconId = 1;
    /// <summary>
    /// Paired with _proc, this id names the subclass for RemoveWindowSubclass.
    /// </summary>
    private const int SubclassId = 0x4C56;
    /// <summary>
    /// The shell posts this to the window for tray events. It sits in the WM_APP range (0x8000 and
    /// up), so it does not clash with system messages.
    /// </summary>
    private const uint CallbackMessage = 0x8000 + 0x4C;   // WM_APP + 'L'

    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2, NimSetVersion = 4;
    private const uint NifMessage = 0x01, NifIcon = 0x02, NifTip = 0x04, NifInfo = 0x10, NifShowTip = 0x80;
    private const uint NotifyIconVersion4 = 4;
    private const uint NiifInfo = 0x01;
    private const uint WmContextMenu = 0x007B, WmLButtonUp = 0x0202, NinSelect = 0x0400, NinKeySelect = 0x0401, NinBalloonUserClick = 0x0405;
    private const uint MfString = 0x0000, MfGrayed = 0x0001, MfSeparator = 0x0800;
    private const uint TpmRightButton = 0x0002, TpmReturnCmd = 0x0100;
    private const uint ImageIcon = 1, LrLoadFromFile = 0x10, LrDefaultSize = 0x40;
    private const uint WmNull = 0;

    private readonly nint _hwnd;
    private readonly nint _icon;
    /// <summary>
    /// Only an icon loaded from the file is destroyed. The shared system icon from LoadIcon must
    /// not be.
    /// </summary>
    private readonly bool _ownsIcon;
    private readonly SubclassProc _proc;
    private bool _disposed;

    public event Action? Clicked;
    public event Action? BalloonClicked;

    /// <summary>Asked each time the menu opens, so it shows the state of that moment; null is a separator.</summary>
    public Func<IReadOnlyList<MenuItem?>>? MenuItems { get; set; }

    public TrayIcon(nint hwnd, string iconPath, string tooltip)
    {
        _hwnd = hwnd;
        // LR_DEFAULTSIZE with a width and height of 0 loads the icon at the system's default icon
        // size.
        _icon = File.Exists(iconPath) ? LoadImage(0, iconPath, ImageIcon, 0, 0, LrLoadFromFile | LrDefaultSize) : 0;
        _ownsIcon = _icon != 0;
        // Without a file the tray still gets the generic application icon rather than a blank.
        if (_icon == 0) _icon = LoadIcon(0, 32512 /* IDI_APPLICATION */);

        // The delegate is kept in a field: the window calls it for as long as the subclass lives.
        _proc = WindowProc;
        SetWindowSubclass(_hwnd, _proc, SubclassId, 0);

        var data = Data(NifMessage | NifIcon | NifTip | NifShowTip);
        // Clipping to 127 leaves room for the terminating null in the 128-character field.
        data.szTip = Clip(tooltip, 127);
        Shell_NotifyIcon(NimAdd, ref data);
        // Setting version 4 after the add changes the callback format to the one WindowProc
        // decodes.
        data.uVersion = NotifyIconVersion4;
        Shell_NotifyIcon(NimSetVersion, ref data);
    }

    public void SetTooltip(string text)
    {
        if (_disposed) return;
        var data = Data(NifTip | NifShowTip);
        data.szTip = Clip(text, 127);
        // Only the fields named in the flags change; the icon and callback stay as added.
        Shell_NotifyIcon(NimModify, ref data);
    }

    public void ShowBalloon(string title, string text)
    {
        if (_disposed) return;
        var data = Data(NifInfo);
        data.szInfoTitle = Clip(title, 63);
        data.szInfo = Clip(text, 255);
        // NIIF_INFO shows the standard information symbol beside the balloon title.
        data.dwInfoFlags = NiifInfo;
        Shell_NotifyIcon(NimModify, ref data);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Deleting needs only the window and id, so no flags are set.
        var data = Data(0);
        Shell_NotifyIcon(NimDelete, ref data);
        // The subclass is removed after the icon is deleted, so no tray callbacks arrive once the
        // subclass is gone.
        RemoveWindowSubclass(_hwnd, _proc, SubclassId);
        if (_ownsIcon) DestroyIcon(_icon);
    }

    private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam, nint id, nint refData)
    {
        if (msg == CallbackMessage)
        {
            // Version 4: the event is in the low word of lParam, the anchor point in wParam.
            switch ((uint)(lParam & 0xFFFF))
            {
                case WmLButtonUp or NinSelect or NinKeySelect:
                    Clicked?.Invoke();
                    break;
                case WmContextMenu:
                    // x is the low word and y the high word. Both are cast to short because
                    // monitors left of or above the primary have negative coordinates.
                    ShowMenu((short)(wParam & 0xFFFF), (short)((wParam >> 16) & 0xFFFF));
                    break;
                case NinBalloonUserClick:
                    BalloonClicked?.Invoke();
                    break;
            }
            // Tray messages are consumed here; they are not passed on.
            return 0;
        }
        // Every other message continues to the window's previous procedure.
        return DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    private void ShowMenu(int x, int y)
    {
        var items = MenuItems?.Invoke();
        // With no provider, or an empty list, no menu opens.
        if (items is null || items.Count == 0) return;

        var menu = CreatePopupMenu();
        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i] is not { } item)
                {
                    AppendMenu(menu, MfSeparator, 0, null);
                    continue;
                }
                // Command ids start at 1: TrackPopupMenuEx returns 0 when nothing was chosen.
                AppendMenu(menu, MfString | (item.Enabled ? 0 : MfGrayed), (nuint)(i + 1), item.Text);
                // A third argument of 0 means the item is found by command id, hence i + 1 rather
                // than the position.
                if (item.DefaultItem) SetMenuDefaultItem(menu, (uint)(i + 1), 0);
            }

            // The window must be in front, or the menu does not close when the user clicks away.
            SetForegroundWindow(_hwnd);
            var chosen = TrackPopupMenuEx(menu, TpmRightButton | TpmReturnCmd, x, y, _hwnd, 0);
            // Win32 guidance for notification-area menus calls for posting a benign message after
            // the menu closes, so that later menus also dismiss correctly.
            PostMessage(_hwnd, WmNull, 0, 0);
            // The id minus 1 gives the list index again. A disabled entry is never run, and 0,
            // meaning nothing was chosen, is skipped.
            if (chosen > 0 && items[chosen - 1] is { Enabled: true } picked)
                picked.Action();
        }
        finally
        {
            // The menu is destroyed even if an Action throws.
            DestroyMenu(menu);
        }
    }

    /// <summary>
    /// Each call builds a fresh struct. cbSize tells the shell which layout it receives, and fields
    /// not set here stay empty or zero.
    /// </summary>
    private NotifyIconData Data(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NotifyIconData>(),
        hWnd = _hwnd,
        uID = IconId,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = "",
        szInfo = "",
        szInfoTitle = "",
    };

    /// <summary>
    /// For example, 200 characters with a max of 127 keep the first 127.
    /// </summary>
    private static string Clip(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>
    /// The sequential Unicode layout, with inline strings of 128, 256 and 64 characters, follows
    /// NOTIFYICONDATAW field for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        /// <summary>
        /// In the native struct this shares its place with the balloon timeout; here it carries the
        /// version for NIM_SETVERSION.
        /// </summary>
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    private delegate nint SubclassProc(nint hwnd, uint msg, nint wParam, nint lParam, nint id, nint refData);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nint id, nint refData);

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, string name, uint type, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint instance, nint name);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    private static extern bool SetMenuDefaultItem(nint menu, uint item, uint byPosition);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
}
