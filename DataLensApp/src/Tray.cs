/*
 * Puts a notification-area icon on a hidden Win32 window and routes its clicks back into the WinUI
 * main window. Start registers the class, creates the window, adds the icon and ties the tooltip
 * to live speed updates. Proc then handles the icon's callback message, menu commands and the
 * Explorer-restart broadcast. Quit and Dispose remove the icon and destroy the window, and the
 * tooltip and removal paths return early while _hwnd is zero.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using DataLens.App.State;
using DataLens.Core.Data;

namespace DataLens.App;

/// <summary>
/// Tray icon and its speed readout. Raw Win32 against a hidden top-level window:
/// a WinUI NotifyIcon package would cost more than this whole file, and the
/// icon has to be added again after Explorer restarts (TaskbarCreated) either
/// way. Runs on the UI thread.
/// </summary>
public static class Tray
{
    /// <summary>
    /// WM_TRAY is a private message, 0x0401, which the shell sends back for icon mouse events.
    /// </summary>
    const int WM_USER = 0x0400, WM_TRAY = WM_USER + 1,
              WM_COMMAND = 0x0111, WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205;
    const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    const int NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    const uint MF_STRING = 0x0000, MF_GRAYED = 0x0001, MF_SEPARATOR = 0x0800,
               TPM_RIGHTBUTTON = 2, TPM_RETURNCMD = 0x0100;
    const int ID_OPEN = 1, ID_QUIT = 2;

    static nint _hwnd, _hicon;
    static WndProc _proc;          // rooted: the window holds the pointer
    static uint _taskbarCreated;
    static MainWindow _win;

    public static bool Active => _hwnd != nint.Zero;

    public static void Start(MainWindow win)
    {
        _win = win;
        try
        {
            _proc = Proc;
            // The same string yields the same message id in every process, so Proc can recognise
            // the shell's broadcast after Explorer restarts.
            _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");

            var cls = new WNDCLASS { lpfnWndProc = _proc, hInstance = GetModuleHandleW(null),
                                     lpszClassName = "DataLensTrayWindow" };
            RegisterClassW(ref cls);
            // Top-level and never shown, not message-only: only top-level windows receive the
            // TaskbarCreated broadcast.
            _hwnd = CreateWindowExW(0, cls.lpszClassName, "DataLens tray", 0,
                0, 0, 0, 0, nint.Zero, nint.Zero, cls.hInstance, nint.Zero);

            _hicon = LoadImageW(nint.Zero,
                Path.Combine(AppContext.BaseDirectory, "Assets", "DataLens.ico"),
                1 /*IMAGE_ICON*/, 16, 16, 0x10 /*LR_LOADFROMFILE*/);

            // The icon is loaded before this check, so a failed window leaves _hwnd zero and
            // Active false, with nothing added or subscribed.
            if (_hwnd == nint.Zero) return;
            Notify(NIM_ADD, "DataLens");
            AppState.I.LiveChanged += UpdateTip;
        }
        catch { _hwnd = nint.Zero; }   // tray failure must not take the window down
    }

    static void Notify(int msg, string tip)
    {
        var d = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = _hwnd, uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_TRAY, hIcon = _hicon,
            szTip = tip.Length > 120 ? tip[..120] : tip,
            szInfo = "", szInfoTitle = "",
        };
        Shell_NotifyIconW(msg, ref d);
    }

    static void UpdateTip()
    {
        if (_hwnd == nint.Zero) return;
        var s = AppState.I;
        // The speed readout appears only when both the preference and the network flag are on;
        // otherwise the tip is the bare name.
        var tip = s.Prefs.SpeedInTray && s.NetworkOn
            ? $"DataLens  ↓ {Fmt.Speed(s.Live.Down)}  ↑ {Fmt.Speed(s.Live.Up)}"
            : "DataLens";
        Notify(NIM_MODIFY, tip);
    }

    // --- window procedure -------------------------------------------------

    static nint Proc(nint h, uint msg, nint w, nint l)
    {
        // Explorer drops all icons when it restarts, so the icon is added again with the plain
        // name, and the next live update restores the speed text.
        if (msg == _taskbarCreated) { Notify(NIM_ADD, "DataLens"); return 0; }

        if (msg == WM_TRAY)
        {
            // The low 16 bits of lParam hold the mouse message: 0x0202 (left release) opens the
            // window, 0x0205 (right release) opens the menu, and other events are swallowed.
            int ev = (int)(l.ToInt64() & 0xFFFF);
            if (ev == WM_LBUTTONUP) _win?.ShowFromTray();
            else if (ev == WM_RBUTTONUP) ShowMenu();
            return 0;
        }

        if (msg == WM_COMMAND)
        {
            // The item id sits in the low word of wParam; ShowMenu gets its choice from the return
            // value instead of this message.
            int id = (int)(w.ToInt64() & 0xFFFF);
            if (id == ID_OPEN) _win?.ShowFromTray();
            else if (id == ID_QUIT) Quit();
            return 0;
        }

        return DefWindowProcW(h, msg, w, l);
    }

    // Menu items are raw English text.
    static void ShowMenu()
    {
        var s = AppState.I;
        // Today's totals are read from the database each time the menu opens.
        var (rx, tx) = s.Db.Totals(null, DateTime.Now.Date);

        var m = CreatePopupMenu();
        AppendMenuW(m, MF_STRING, ID_OPEN, "Open DataLens");
        AppendMenuW(m, MF_SEPARATOR, 0, null);
        if (s.NetworkOn)
        {
            AppendMenuW(m, MF_STRING | MF_GRAYED, 0, $"Today: {Fmt.Bytes(rx + tx)}");
            AppendMenuW(m, MF_STRING | MF_GRAYED, 0, $"Speed: ↓ {Fmt.Speed(s.Live.Down)}  ↑ {Fmt.Speed(s.Live.Up)}");
            AppendMenuW(m, MF_SEPARATOR, 0, null);
        }
        AppendMenuW(m, MF_STRING, ID_QUIT, "Quit DataLens");

        GetCursorPos(out var pt);
        // Making the tray window foreground lets the popup close when the user clicks elsewhere.
        SetForegroundWindow(_hwnd);
        // With TPM_RETURNCMD the call returns the chosen id, or 0 if dismissed; the grayed info
        // rows use id 0, so they never match below.
        int pick = TrackPopupMenu(m, TPM_RIGHTBUTTON | TPM_RETURNCMD, pt.x, pt.y, 0, _hwnd, nint.Zero);
        DestroyMenu(m);

        if (pick == ID_OPEN) _win?.ShowFromTray();
        else if (pick == ID_QUIT) Quit();
    }

    /// <summary>
    /// Real exit: marks the window as quitting, removes the tray icon and
    /// ends the application.
    /// </summary>
    public static void Quit()
    {
        // The flag is set before the icon is removed and Exit runs, so it is already true during
        // shutdown.
        if (_win != null) _win.Quitting = true;
        Dispose();
        Application.Current.Exit();
    }

    public static void Dispose()
    {
        // A second call returns here because _hwnd is cleared below; the delete names the icon by
        // hWnd and uID 1, the same pair Notify uses.
        if (_hwnd == nint.Zero) return;
        var d = new NOTIFYICONDATA { cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = _hwnd, uID = 1,
                                     szTip = "", szInfo = "", szInfoTitle = "" };
        Shell_NotifyIconW(NIM_DELETE, ref d);
        DestroyWindow(_hwnd);
        _hwnd = nint.Zero;
    }

    // --- P/Invoke ----------------------------------------------------------

    delegate nint WndProc(nint h, uint msg, nint w, nint l);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASS
    {
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string lpszMenuName, lpszClassName;
    }

    /// <summary>
    /// Field order and fixed string sizes follow the native shell structure, and cbSize comes from
    /// Marshal.SizeOf so the shell gets the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public int uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    struct POINT { public int x, y; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClassW(ref WNDCLASS c);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint CreateWindowExW(int ex, string cls, string name, int style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint p);
    [DllImport("user32.dll")] static extern nint DefWindowProcW(nint h, uint m, nint w, nint l);
    [DllImport("user32.dll")] static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessageW(string s);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint LoadImageW(nint inst, string file, uint type, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool AppendMenuW(nint m, uint flags, nuint id, string text);
    [DllImport("user32.dll")] static extern int TrackPopupMenu(nint m, uint flags, int x, int y, int r, nint h, nint rc);
    [DllImport("user32.dll")] static extern bool DestroyMenu(nint m);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIconW(int msg, ref NOTIFYICONDATA d);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandleW(string n);
}
