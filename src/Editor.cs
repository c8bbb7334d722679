/*
 * A borderless rich text editor that shows spelling marks. ApplyMarks removes underline and
 * background formatting from the whole text, then formats each mark range, restoring the user's
 * selection and scroll position and keeping undo history free of these changes. When its library
 * loads it uses the newer rich edit window class, and once the handle exists it takes the
 * control's document object to suspend undo. Paste is forced to plain text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Imlo {
class Editor : RichTextBox {
    const uint CFM_UNDERLINE = 0x00000004, CFM_UNDERLINETYPE = 0x800000, CFM_BACKCOLOR = 0x04000000, CFE_AUTOBACKCOLOR = 0x04000000;
    /// <summary>
    /// Underline style values written into bUnderlineType; U_NONE removes the underline.
    /// </summary>
    public const byte U_NONE = 0, U_SINGLE = 1, U_DOUBLE = 3, U_DOTTED = 4, U_DASH = 5, U_DASHDOT = 6, U_WAVE = 8, U_THICK = 9;
    /// <summary>
    /// Underline color indexes written into bUnderlineColor; these are indexes, not RGB values.
    /// </summary>
    public const byte C_BLUE = 2, C_GREEN = 4, C_MAGENTA = 5, C_RED = 6, C_DARKBLUE = 9, C_DARKCYAN = 10, C_DARKMAGENTA = 12, C_DARKRED = 13, C_DARKYELLOW = 14;

    static bool msftedit;
    protected override CreateParams CreateParams {
        get {
            var cp = base.CreateParams;
            // The static flag means a successful load is never repeated, while a failed load is
            // tried again on the next handle creation.
            if (!msftedit) msftedit = Native.LoadLibrary("msftedit.dll") != IntPtr.Zero;
            if (msftedit) cp.ClassName = "RICHEDIT50W";
            return cp;
        }
    }

    public Editor() {
        BorderStyle = BorderStyle.None;
        DetectUrls = false;                 // har imlo tekshiruvida kliklanuvchi havolaga aylanmasin
        EnableAutoDragDrop = false;
        ShortcutsEnabled = true;
        Font = Theme.Editor;
        ForeColor = Theme.Ink;
        ScrollBars = RichTextBoxScrollBars.Vertical;
    }

    // TOM (rich edit hujjat modeli) — teglash qaytarib olish yozuvlarisiz bajariladi
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        try {
            IntPtr p;
            // Asks the control for its OLE interface pointer; failures are caught and leave tom
            // null, which turns UndoSuspend into a no-op.
            Native.SendMessage(Handle, Native.EM_GETOLEINTERFACE, IntPtr.Zero, out p);
            if (p != IntPtr.Zero) {
                tom = Marshal.GetObjectForIUnknown(p);
                // The runtime wrapper holds its own reference, so the one returned by the message
                // is released here.
                Marshal.Release(p);
            }
        } catch { tom = null; }
        // yangi qator chekinishi yo'q
        SelectionIndent = 0;
    }

    // Ctrl+V va Shift+Insert — faqat toza matn qo'yiladi
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (keyData == (Keys.Control | Keys.V) || keyData == (Keys.Shift | Keys.Insert)) {
            var txt = Clip.GetText();          // faqat matn, rang va shriftsiz
            // Returns true even when the clipboard holds no text, so the base handler never pastes
            // formatted content.
            if (txt != null) SelectedText = txt.Replace("\r\n", "\n");
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    object tom;
    void UndoSuspend(bool on) {
        if (tom == null) return;
        // true suspends undo recording and false resumes it. Any failure nulls tom, so all later
        // calls do nothing.
        try { ((dynamic)tom).Undo(on ? -9999995 : -9999994); }
        catch { tom = null; }
    }

    /// <summary>
    /// Start and Length are character offsets; Type takes a U_ value, Color a C_ index, and an
    /// empty Back means the default background.
    /// </summary>
    public struct Mark { public int Start, Length; public byte Type, Color; public Color Back; }

    /// <summary>
    /// True only while ApplyMarks runs, so code reacting to selection or text events can tell these
    /// programmatic selections from user edits.
    /// </summary>
    public bool Painting;

    public void ApplyMarks(IList<Mark> marks) {
        if (!IsHandleCreated) return;
        Painting = true;
        // Selection and scroll position are saved before any Select, because Select moves the
        // caret and can scroll the view.
        int selStart = SelectionStart, selLen = SelectionLength;
        Point scroll = new Point();
        Native.SendMessage(Handle, Native.EM_GETSCROLLPOS, IntPtr.Zero, ref scroll);
        Native.SendMessage(Handle, Native.WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
        UndoSuspend(true);       // teglash hujjat holatiga "matn kiritildi" deb yozilmasin
        try {
            Select(0, TextLength);
            // SetFormat(0, 0, Empty) clears underline and background on the whole text before
            // marks are reapplied.
            SetFormat(0, 0, Color.Empty);
            int len = TextLength;
            foreach (var m in marks) {
                // Out-of-range marks are skipped; with 10 characters, Start 8 and Length 3 reach
                // 11 and are ignored.
                if (m.Start < 0 || m.Start + m.Length > len || m.Length <= 0) continue;
                Select(m.Start, m.Length);
                SetFormat(m.Type, m.Color, m.Back);
            }
        } finally {
            // The selection is restored before the scroll position, so the view is not moved by
            // this Select call.
            Select(selStart, selLen);
            UndoSuspend(false);
            Native.SendMessage(Handle, Native.EM_SETSCROLLPOS, IntPtr.Zero, ref scroll);
            Native.SendMessage(Handle, Native.WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
            Invalidate();
            Painting = false;
        }
    }

    void SetFormat(byte type, byte color, Color back) {
        var fmt = new CHARFORMAT2 {
            cbSize = Marshal.SizeOf(typeof(CHARFORMAT2)),
            szFaceName = "",
            dwMask = CFM_UNDERLINE | CFM_UNDERLINETYPE | CFM_BACKCOLOR,
            dwEffects = (type != U_NONE ? CFM_UNDERLINE : 0u) | (back.IsEmpty ? CFE_AUTOBACKCOLOR : 0u),
            bUnderlineType = type,
            bUnderlineColor = color,
            crBackColor = back.IsEmpty ? 0 : ColorTranslator.ToWin32(back),
        };
        // A wParam of 1 applies the format to the current selection only.
        Native.SendMessage(Handle, Native.EM_SETCHARFORMAT, new IntPtr(1), ref fmt);  // SELECTION
    }

    public void ReplaceRange(int start, int length, string text) {
        Select(start, length);
        // Replacing goes through the selection, so the caret ends after the inserted text.
        SelectedText = text;
    }
}
}
