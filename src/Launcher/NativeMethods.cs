/*
 * Declares the user32, kernel32 and dwmapi imports and the Win32 constants used to find a
 * process's windows, read and rewrite their style bits, and move, show, focus and reparent them.
 * It also has small static wrappers over these imports. GetWindowStyle, SetWindowStyle and their
 * Ex versions read or write the GwlStyle and GwlExStyle slots through the pointer-sized
 * Get/SetWindowLongPtr imports. No state is kept between calls.
 */
namespace Launcher;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>P/Invoke mínimo usado para reparentar a janela do jogo dentro do launcher (modo Panel).</summary>
internal static class NativeMethods
{
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int max);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr h);
    /// <summary>
    /// Only this import sets SetLastError, so Marshal.GetLastWin32Error gives a meaningful reason
    /// only after SetParent.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    /// <summary>
    /// These are bound to the W exports of the pointer-sized functions, which only 64-bit user32
    /// exports. In a 32-bit process these calls fail with EntryPointNotFoundException.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern IntPtr GetWindowLongPtr(IntPtr h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] public static extern IntPtr SetWindowLongPtr(IntPtr h, int i, IntPtr v);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);   // SW_*
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out WindowRect r);
    [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr h, out WindowRect r);
    [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] public static extern bool ReleaseCapture();
    [DllImport("user32.dll")] public static extern IntPtr SetFocus(IntPtr h);
    [DllImport("user32.dll")] public static extern IntPtr GetFocus();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] public static extern bool FlashWindow(IntPtr h, bool invert);
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

    public delegate bool EnumWindowsProc(IntPtr h, IntPtr l);
    /// <summary>
    /// Field order matches the Win32 RECT layout, so GetWindowRect and GetClientRect can fill it
    /// through out. Width is Right minus Left: Left 10 and Right 810 give 800.
    /// </summary>
    public struct WindowRect { public int Left, Top, Right, Bottom; public int Width => Right - Left; public int Height => Bottom - Top; }

    /// <summary>
    /// The buffer holds 256 characters, so a longer class name comes back truncated.
    /// </summary>
    public static string GetWindowClassText(IntPtr h) { var sb = new StringBuilder(256); GetClassName(h, sb, sb.Capacity); return sb.ToString(); }

    /// <summary>Janelas de um processo.</summary>
    public static List<IntPtr> FindWindowsByProcess(int pid)
    {
        var acc = new List<IntPtr>();
        // EnumWindows visits top-level windows, and the callback returns true to keep going. The
        // list therefore holds every top-level window of the process, visible or not, in
        // enumeration order. The lambda is only needed during this synchronous call.
        EnumWindows((h, _) => { GetWindowThreadProcessId(h, out var p); if ((int)p == pid) acc.Add(h); return true; }, IntPtr.Zero);
        return acc;
    }

    // GWL/flags — x64
    public const int GwlStyle = -16;
    public const int GwlExStyle = -20;
    /// <summary>
    /// The flags are long so that high bits such as WsPopup stay positive before SetWindowStyle
    /// packs them into an IntPtr.
    /// </summary>
    public const long WsChild = 0x40000000L;
    public const long WsPopup = 0x80000000L;
    public const long WsVisible = 0x10000000L;
    public const long WsCaption = 0x00C00000L;
    public const long WsSysMenu = 0x00040000L;
    public const long WsExLayered = 0x00080000L;
    public const long WsExMenuBit = 0x00020000L;
    public const long WsBorder = 0x00010000L;
    public const long WsExTransparent = 0x00000020L;
    public const long WsExDlgModal = 0x00400000L;
    public const long WsClipSiblings = 0x04000000L;
    public const long WsClipChildren = 0x02000000L;
    public const int ShowFlagMax = 0x20000;
    public const uint SwpNoSize = 1u, SwpNoMove = 2u, SwpNoZOrder = 4u, SwpNoActivate = 16u, SwpFrameChanged = 32u, SwpShowWindow = 64u, SwpHideWindow = 128u, SwpNoOwnerZOrder = 512u, SwpAsyncWindowPos = 16384u;
    public const int SwHide = 0, SwShowNoActivate = 4, SwShow = 5, SwRestore = 9;
    public const int WmSetRedraw = 11, WmNcLButtonDown = 161, WmNcMouseMove = 160, WmNcRButtonDown = 164, WmSysCommand = 274;
    public const int HtCaption = 2, HtClient = 1;
    public const int WmKeyDown = 256, WmKeyUp = 257, WmChar = 258, WmSetFocus = 7, WmKillFocus = 8, WmPaint = 15, WmClose = 16, WmQueryEndSession = 17;
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;

    /// <summary>
    /// ToInt64 widens the pointer-sized result so callers can combine it with the long flag
    /// constants using bitwise operators.
    /// </summary>
    public static long GetWindowStyle(IntPtr h) => GetWindowLongPtr(h, GwlStyle).ToInt64();
    public static long GetWindowExStyle(IntPtr h) => GetWindowLongPtr(h, GwlExStyle).ToInt64();
    public static void SetWindowStyle(IntPtr h, long v) => SetWindowLongPtr(h, GwlStyle, new IntPtr(v));
    public static void SetWindowExStyle(IntPtr h, long v) => SetWindowLongPtr(h, GwlExStyle, new IntPtr(v));
    public static void DisableRoundedCorners(IntPtr h)
    {
        // The HRESULT is discarded, so a rejected attribute goes unnoticed. The catch covers only
        // exceptions thrown by the call itself. 4 is the byte size of the int passed by ref.
        try { var v = 2; DwmSetWindowAttribute(h, DWMWA_WINDOW_CORNER_PREFERENCE, ref v, 4); }
        catch { }   // Win10 ignora
    }
}
