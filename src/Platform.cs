/*
 * Holds clipboard helpers that retry instead of throwing, plus two owner-drawn controls. Every
 * Clip operation goes through Try, which retries while the clipboard is held by another process.
 * Snapshot and Restore form a pair: a caller saves the clipboard contents, uses the clipboard,
 * then puts the contents back. PillButton and Card draw rounded shapes with Theme colors and
 * Theme.Round paths. PillButton tracks hover and pressed state to choose its colors and sizes
 * itself to its text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Imlo
{
    /// Clipboard bilan ishlash: clipboard band boʻlsa bir necha marta qayta urinadi,
    /// exception tashlamaydi.
    internal static class Clip
    {
        const int Tries = 3, Pause = 60;

        /// <summary>
        /// Try makes three attempts and sleeps 60 ms only between them, so it waits at most 120 ms.
        /// Any exception other than ExternalException returns false at once.
        /// </summary>
        static bool Try(Action a)
        {
            for (int i = 0; i < Tries; i++)
                try { a(); return true; }
                catch (ExternalException) { if (i < Tries - 1) Thread.Sleep(Pause); }     // clipboard band
                catch { return false; }                  // boshqa xato — yana urinib foyda yoʻq
            return false;
        }

        public static string GetText()
        {
            string s = null;
            // GetText returns null both when the clipboard has no text and when it could not be
            // read.
            Try(delegate { s = Clipboard.ContainsText() ? Clipboard.GetText() : null; });
            return s;
        }

        public static bool SetText(string text)
        {
            // Null or empty text is never written, and the method returns false in that case.
            return !string.IsNullOrEmpty(text) && Try(delegate { Clipboard.SetText(text); });
        }

        // OLE ichki formatlari ("Embed Source" kabi) nusxaga olinmaydi.
        static readonly HashSet<string> Skip =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "OLE Private Data", "Object Descriptor", "Link Source", "Link Source Descriptor",
              "Embed Source", "DataObject" };

        /// Clipboard oʻqilmasa ok=false qaytaradi — chaqiruvchi buni boʻsh clipboard
        /// bilan adashtirmasin.
        public static DataObject Snapshot(out bool ok)
        {
            // copy is reset at the start of each attempt so a partly built snapshot from a failed
            // try is not returned.
            DataObject copy = null;
            ok = Try(delegate
            {
                copy = null;
                IDataObject d = Clipboard.GetDataObject();
                if (d == null) return;
                DataObject o = new DataObject();
                int n = 0;
                foreach (string f in d.GetFormats(false))
                {
                    // Each format is copied on its own, so one failing format does not lose the
                    // rest.
                    if (Skip.Contains(f)) continue;
                    try
                    {
                        object v = d.GetData(f, false);
                        if (v != null) { o.SetData(f, false, v); n++; }
                    }
                    catch { /* bu format tashlab ketiladi, qolganlari saqlanaversin */ }
                }
                // If nothing was copied, copy stays null. Together with ok=true, that means the
                // clipboard was empty.
                if (n > 0) copy = o;
            });
            return copy;
        }

        public static bool Restore(DataObject saved)
        {
            // A null snapshot clears the clipboard, which matches an empty Snapshot. A saved
            // snapshot is put back with copy=true so it stays after the application exits.
            if (saved == null) return Try(delegate { Clipboard.Clear(); });
            return Try(delegate { Clipboard.SetDataObject(saved, true); });
        }
    }

    /// Yumaloq burchakli tugma: ustiga kelganda va bosilganda rangi oʻzgaradi.
    internal class PillButton : Control
    {
        /// <summary>
        /// Setting Fill or Border to Color.Empty turns off painting of that part.
        /// </summary>
        public Color Fill = Theme.Card, FillHover = Theme.Soft, Border = Theme.Line, TextColor = Theme.Ink2;
        public bool Bold;
        public float Radius = Theme.S(10f);
        bool hover, down;

        public PillButton(string text)
        {
            Text = text;
            // User painting with double buffering removes flicker. The transparent back color lets
            // the parent show around the rounded corners.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Font = Theme.Ui;
            Height = Theme.S(34);
            AutoWidth();
        }

        public static PillButton Primary(string text)
        {
            PillButton b = new PillButton(text);
            b.Fill = Theme.Blue;
            // Primary changes Font and Bold after construction, so AutoWidth has to be called
            // again.
            b.FillHover = Color.FromArgb(37, 99, 235);
            b.Border = Color.Empty;
            b.TextColor = Color.White;
            b.Bold = true;
            b.Font = Theme.UiBold;
            b.AutoWidth();
            return b;
        }

        public static PillButton Link(string text)
        {
            return new PillButton(text) { Fill = Color.Empty, FillHover = Theme.Soft, Border = Color.Empty, TextColor = Theme.Muted };
        }

        public void AutoWidth()
        {
            // The width is the measured text plus S(26) of padding. The text is measured in the
            // bold font when Bold is set, matching what OnPaint draws.
            using (Graphics g = CreateGraphics())
                Width = (int)Math.Ceiling(g.MeasureString(Text, Bold ? Theme.UiBold : Font).Width) + Theme.S(26);
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AutoWidth(); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving the control also clears down, so the button does not stay drawn as pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The half-pixel inset keeps the 1 px antialiased border inside the client area.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Color fill = hover ? FillHover : Fill;
            using (System.Drawing.Drawing2D.GraphicsPath p = Theme.Round(r, Radius))
            {
                // The pressed state darkens the fill slightly, and an empty or fully transparent
                // fill is not painted.
                if (fill != Color.Empty && fill.A > 0) using (SolidBrush b = new SolidBrush(down ? ControlPaint.Dark(fill, .05f) : fill)) g.FillPath(b, p);
                // Buttons filled with Theme.Card get a blue border on hover. Link-style buttons
                // with an empty Fill instead get blue text on hover.
                if (Border != Color.Empty) using (Pen pen = new Pen(hover && Fill == Theme.Card ? Theme.Blue : Border)) g.DrawPath(pen, p);
            }
            Color ink = hover && Fill == Color.Empty ? Theme.Blue : TextColor;
            if (!Enabled) ink = Theme.Line;
            TextRenderer.DrawText(g, Text, Bold ? Theme.UiBold : Font, ClientRectangle, ink,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }

    /// Softer pane with soft shadow + gentle edge.
    internal class Card : Panel
    {
        public float Radius = Theme.S(18f);
        public Color Accent = Color.Empty;   // Empty = no strip; else tinted top edge
        public Card()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
        }
        /// <summary>
        /// Card paints its whole background itself in three steps: it clears to the parent's color,
        /// draws four shadow layers, then draws the pane.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
            // lift shadow (generous soft under pane)
            for (int i = 4; i >= 1; i--)
            {
                // Each layer is shifted down more than sideways (i*.8 vs i*.3), and overlapping
                // layers at alpha 7 darken the edges. For example, at i=4 the layer is offset
                // (1.2, 3.2) and shrunk by 2.4.
                using (System.Drawing.Drawing2D.GraphicsPath sp = Theme.Round(
                        new RectangleF(i * .3f, i * .8f, Width - 1 - i * .6f, Height - 1 - i * .6f), Radius))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(7, 23, 32, 51)))
                    g.FillPath(b, sp);
            }
            // The pane is tabH shorter than the control, which leaves a strip at the bottom where
            // the shadow shows.
            int tabH = Theme.S(4);
            using (System.Drawing.Drawing2D.GraphicsPath p = Theme.Round(new RectangleF(0, 0, Width - 1, Height - tabH), Radius))
            using (SolidBrush b = new SolidBrush(BackColor))
                g.FillPath(b, p);
            if (Accent != Color.Empty)
            {
                // The accent strip is clipped to the rounded outline so it follows the top
                // corners, and the clip is reset afterwards.
                using (System.Drawing.Drawing2D.GraphicsPath clip = Theme.Round(new RectangleF(0, 0, Width - 1, Height - tabH), Radius))
                    g.SetClip(clip);
                using (SolidBrush sb = new SolidBrush(Accent))
                    g.FillRectangle(sb, 0, 0, Width, tabH);   // yuqori chetdagi rangli chiziq
                g.ResetClip();
            }
        }
    }
}
