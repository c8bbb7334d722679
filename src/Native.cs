/*
 * Collects the Win32 message numbers, flags and user32/kernel32 imports the program calls, two
 * keyboard helpers, and the CHARFORMAT2 layout sent with EM_SETCHARFORMAT.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Imlo {
static class Native {
    public const int WM_HOTKEY = 0x0312;
    public const int WM_SETREDRAW = 0x000B;
    public const int WM_USER = 0x0400;
    /// <summary>
    /// Rich edit messages are offsets from WM_USER.
    /// </summary>
    public const int EM_SETCHARFORMAT = WM_USER + 0x44;
    public const int EM_GETOLEINTERFACE = WM_USER + 60;
    public const int EM_GETSCROLLPOS = WM_USER + 0xDD;
    public const int EM_SETSCROLLPOS = WM_USER + 0xDE;
    public const int MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;
    public const int SW_RESTORE = 9, SW_SHOWNA = 8;

    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, int mods, int vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int pid);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, int flags, IntPtr extra);
    [DllImport("user32.dll")] public static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr w, IntPtr l);
    /// <summary>
    /// Each SendMessage overload marshals lParam differently: a raw pointer, a Point for scroll
    /// positions, a CHARFORMAT2 by reference, or an out pointer for the OLE interface.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, ref Point l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, ref CHARFORMAT2 l);
    [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, out IntPtr l);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr LoadLibrary(string name);
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr hIcon);

    public static bool ModifiersDown() {
        // The high bit 0x8000 of GetAsyncKeyState means the key is down now. The loop returns at
        // the first pressed key of the five.
        foreach (int vk in new[] { 0x11, 0x12, 0x10, 0x5B, 0x5C })
            if ((GetAsyncKeyState(vk) & 0x8000) != 0) return true;
        return false;
    }

    public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

    public static void CtrlKey(char key) {
        // Presses Ctrl, presses the key, then releases both in reverse order; flag 0x0002 marks a
        // release. The char is cast straight to a virtual-key code, which matches for uppercase
        // letters and digits, such as 'V' giving 0x56.
        keybd_event(0x11, 0, 0, IntPtr.Zero);
        keybd_event((byte)key, 0, 0, IntPtr.Zero);
        keybd_event((byte)key, 0, 0x0002, IntPtr.Zero);
        keybd_event(0x11, 0, 0x0002, IntPtr.Zero);
    }
}

/// <summary>
/// Win32 CHARFORMAT2W (rich edit belgi formati).
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
struct CHARFORMAT2 {
    /// <summary>
    /// Field order and sizes must mirror the native structure exactly, and callers set cbSize to
    /// the marshalled size so the control knows which version it received.
    /// </summary>
    public int cbSize;
    public uint dwMask, dwEffects;
    public int yHeight, yOffset, crTextColor;
    public byte bCharSet, bPitchAndFamily;
    /// <summary>
    /// Inline 32-character buffer. Editor passes "" and leaves the face flag out of dwMask, so the
    /// control ignores it.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szFaceName;
    public short wWeight, sSpacing;
    public int crBackColor, lcid, dwReserved;
    public short sStyle, wKerning;
    public byte bUnderlineType, bAnimation, bRevAuthor, bUnderlineColor;
}
}
