/*
 * Custom-painted WinForms controls plus a bridge to the open LibreOffice document. The controls
 * are a three-segment mode switch that raises Changed when a click picks a new segment, a score
 * bar that splits its width among defect categories, an old-to-new change line, and an owner-drawn
 * list of Issue rows. The controls share no state: each paints itself from its public fields in
 * OnPaint or OnDrawItem and takes colours, fonts and sizes from Theme. The LibreOffice helpers
 * share one cached COM service manager and catch their exceptions, returning false, null, the text
 * gathered so far or the count so far.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Imlo
{
// ========================================================= 3-қадамлик режим қўшқанот
class ModeSwitch : Control
{
    /// <summary>
    /// Assigning this field directly neither repaints nor raises Changed; only a click on another
    /// segment does both.
    /// </summary>
    public int Selected = 0;          // 0..2
    /// <summary>
    /// The default 0 still draws a badge, in teal; any positive count is drawn in the spelling
    /// category colour.
    /// </summary>
    public int Badge;                 // биринчи бўлим ёнидаги сонлик белгиси (манфий = йўқ)
    public readonly string[] Items = { "Tekshiruv", "Soʻz tarkibi", "Gap tuzilishi" };
    public event EventHandler Changed;
    private int hover = -1;
    /// <summary>
    /// Hit areas are filled in by OnPaint, so before the first paint they are empty and hover and
    /// clicks find no segment.
    /// </summary>
    private RectangleF[] boxes = new RectangleF[3];

    public ModeSwitch()
    {
        // Painting is double-buffered and redone on resize, because OnPaint lays out the segments
        // from the current width.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(Theme.S(420), Theme.S(42));
        Cursor = Cursors.Hand;
        Font = Theme.UiBold;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
        using (var p = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), Theme.S(13)))
            using (var b = new SolidBrush(Theme.Track)) g.FillPath(b, p);
        // Each segment gets a third of the width left inside the padding, so seg = (Width − 2·pad)
        // / 3.
        float pad = Theme.S(4), seg = (Width - 2 * pad) / 3f, rad = Theme.S(10);
        for (int i = 0; i < 3; i++)
        {
            // The first two boxes are shortened by S(3) to leave a gap before their neighbour, and
            // a click in that gap hits no segment.
            boxes[i] = new RectangleF(pad + i * seg, pad, seg - (i < 2 ? Theme.S(3) : 0), Height - 2 * pad);
            if (i == Selected)
            {
                // A low-alpha copy shifted one pixel down is filled before the white pill, so only
                // its lower edge shows, as a shadow.
                using (var p = Theme.Round(new RectangleF(boxes[i].X, boxes[i].Y + 1, boxes[i].Width, boxes[i].Height), rad))
                    using (var b = new SolidBrush(Color.FromArgb(18, 23, 32, 51))) g.FillPath(b, p);
                using (var p = Theme.Round(boxes[i], rad)) g.FillPath(Brushes.White, p);
            }
            // The selected label is Blue, a hovered unselected one Ink, and the rest Ink2.
            var col = (i == Selected) ? Theme.Blue : (i == hover ? Theme.Ink : Theme.Ink2);
            var text = Items[i];
            var tw = TextRenderer.MeasureText(text, Font);
            int badgeW = (i == 0 && Badge >= 0) ? TextRenderer.MeasureText(Badge.ToString(), Theme.UiSmall).Width + Theme.S(10) : 0;
            // The label and badge are centred as one group: the badge width plus an S(6) gap is
            // subtracted before the free space is halved, so the text starts left of centre when a
            // badge follows.
            int x = (int)(boxes[i].X + (boxes[i].Width - tw.Width - (badgeW > 0 ? badgeW + Theme.S(6) : 0)) / 2f);
            TextRenderer.DrawText(g, text, Font, new Point(x, (int)(boxes[i].Y + (boxes[i].Height - tw.Height) / 2f)), col);
            if (badgeW > 0)
            {
                float h = Theme.S(20);
                // The pill starts S(4) after the text and is centred vertically; its width is the
                // number's measured width plus S(10).
                var b = new RectangleF(x + tw.Width + Theme.S(4), boxes[i].Y + (boxes[i].Height - h) / 2f, badgeW, h);
                using (var pth = Theme.Round(b, h / 2f))
                using (var br = new SolidBrush(Badge == 0 ? Theme.Teal : Theme.Category("spelling"))) g.FillPath(br, pth);
                TextRenderer.DrawText(g, Badge.ToString(), Theme.UiSmall, Rectangle.Round(b), Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
    /// <summary>
    /// The boxes from the last paint are used, so hit testing matches what was drawn.
    /// </summary>
    private int HitTest(Point p) { for (int i = 0; i < 3; i++) if (boxes[i].Contains(p)) return i; return -1; }
    /// <summary>
    /// The control repaints only when the hovered segment changes, not on every mouse move.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { int h = HitTest(e.Location); if (h != hover) { hover = h; Invalidate(); } }
    protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        int h = HitTest(e.Location);
        // Clicking the selected segment or a gap does nothing. The handler is copied to a local
        // before the null check, so an unsubscribe between the check and the call can't null it.
        if (h >= 0 && h != Selected) { Selected = h; Invalidate(); var c = Changed; if (c != null) c(this, EventArgs.Empty); }
    }
}

// ========================================================= соғлиқ тасмаси (градуслик 0..100)
class HealthStrip : Control
{
    public int Score = -1;                 // -1 = ҳали ҳисоблаганича йўқ
    public string Label = "Matn kutilmoqda";
    public Dictionary<string, double> Parts = new Dictionary<string, double>(); // тур -> дефектлар
    /// <summary>
    /// This is the weight of the defect-free share and is added to the Parts values to form the
    /// denominator; with OkPart 1 and no parts, the whole bar is the gradient.
    /// </summary>
    public double OkPart = 1;
    public HealthStrip()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = Theme.S(30);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // The bar is capped at S(300) and leaves S(230) to its right for the score number and
        // label; a narrower strip has no bar.
        float barH = Theme.S(10), barW = Math.Max(0, Math.Min(Theme.S(300), Width - Theme.S(230))),
              y = (Height - barH) / 2f;
        var track = new RectangleF(0, y, barW, barH);
        using (var p = Theme.Round(track, barH / 2f))
            using (var b = new SolidBrush(Theme.Soft)) g.FillPath(b, p);
        // For example, OkPart 1 and Parts {spelling: 1} give total 2, so on a 300-wide bar
        // spelling takes 150 and the gradient the remaining 150.
        double total = OkPart; foreach (var kv in Parts) total += kv.Value;
        // Until a score exists, only the empty track is drawn and the number shows a dash.
        if (Score >= 0 && total > 0)
        {
            float x = 0, w;
            // Clipping to the rounded track lets the plain rectangles take on its rounded ends.
            using (var clip = Theme.Round(track, barH / 2f)) g.SetClip(clip);
            // Segments follow the dictionary's enumeration order. Each is drawn S(2) narrower than
            // its share to leave a gap, and a share smaller than that draws nothing but still
            // advances x.
            foreach (var kv in Parts)
            {
                w = (float)(kv.Value / total * barW);
                using (var b = new SolidBrush(Theme.Category(kv.Key))) g.FillRectangle(b, x, y, Math.Max(0, w - Theme.S(2)), barH);
                x += w;
            }
            // қолган қисми ишончли жой
            using (var b = new LinearGradientBrush(new RectangleF(x, y, barW - x + 1, barH),
                Theme.Teal, Color.FromArgb(52, 211, 153), 0f)) g.FillRectangle(b, x, y, barW - x, barH);
            // The clip is cleared before the text is drawn, because the number and label lie to
            // the right of the track.
            g.ResetClip();
        }
        var num = Score >= 0 ? Score.ToString() : "—";
        var ns = TextRenderer.MeasureText(num, Theme.Score);
        // The number starts S(12) after the bar, and the label starts S(4) after the number's
        // measured width.
        TextRenderer.DrawText(g, num, Theme.Score, new Point((int)barW + Theme.S(12), (Height - ns.Height) / 2), Theme.Ink);
        var ls = TextRenderer.MeasureText(Label, Theme.Ui);
        TextRenderer.DrawText(g, Label, Theme.Ui, new Point((int)barW + Theme.S(16) + ns.Width, (Height - ls.Height) / 2 + Theme.S(2)), Theme.Muted);
    }
}

// ========================================================= аввалиги → янги қизил/яшил
class ChangeView : Control
{
    public string Old = "";
    public string New = "";                 // null = сўз эмас, тузилма лойиҳаси
    public Color Accent = Theme.Blue;
    public ChangeView() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
        ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Height = Theme.S(34); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(BackColor);
        int x = 0;
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        // With New null, only Old is drawn, in the bold font and ink colour, with no arrow.
        if (New == null)
        {
            TextRenderer.DrawText(g, Old, NewFont, new Rectangle(0, 0, Width, Height), Theme.Ink, flags | TextFormatFlags.VerticalCenter);
            return;
        }
        var s1 = TextRenderer.MeasureText(Old, StrikeFont);
        // Old gets its measured width plus S(4), but never more than half the control, so the
        // arrow and the new text keep room; longer text is cut with an ellipsis.
        int wOld = Math.Min(s1.Width + Theme.S(4), Width / 2);
        TextRenderer.DrawText(g, Old, StrikeFont, new Rectangle(x, 0, wOld, Height), Theme.Muted,
            flags | TextFormatFlags.VerticalCenter);
        x += wOld + Theme.S(4);
        TextRenderer.DrawText(g, "→", Theme.UiTitle, new Rectangle(x, 0, Theme.S(26), Height), Theme.Muted, flags | TextFormatFlags.VerticalCenter);
        x += Theme.S(28);
        // An empty New means deletion and shows a placeholder instead of blank space.
        TextRenderer.DrawText(g, New.Length == 0 ? "(oʻchirish)" : New, NewFont,
            new Rectangle(x, 0, Width - x, Height), Theme.Ink, flags | TextFormatFlags.VerticalCenter);
    }
    /// <summary>
    /// These fonts are static, so all instances share them and they are created once.
    /// </summary>
    static readonly Font StrikeFont = new Font("Georgia", 16f, FontStyle.Strikeout);
    static readonly Font NewFont = new Font("Georgia", 16f, FontStyle.Bold);
}

// ========================================================= хатоликлар рўйхати
class IssueList : ListBox
{
    public IssueList()
    {
        // Variable mode makes the ListBox call OnMeasureItem for each item, but every row still
        // gets the same height.
        DrawMode = DrawMode.OwnerDrawVariable;
        BorderStyle = BorderStyle.None;
        // With IntegralHeight off, the list fills any height instead of snapping to whole rows.
        IntegralHeight = false;
        BackColor = Theme.Card;
        Font = Theme.Ui;
    }
    protected override void OnMeasureItem(MeasureItemEventArgs e) { e.ItemHeight = Theme.S(50); }
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // The ListBox can pass index -1, for example when the list is empty, so the index is
        // checked first.
        if (e.Index < 0 || e.Index >= Items.Count) return;
        // Items are expected to be Issue objects; the row reads Cat, Repl, Text and Message from
        // them.
        var it = Items[e.Index] as Issue;
        var g = e.Graphics;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(sel ? Theme.BlueSoft : Theme.Card)) g.FillRectangle(b, e.Bounds);
        // A separator is drawn along the row's bottom pixel, inset S(12) from each side.
        using (var p = new Pen(Theme.Line)) g.DrawLine(p, e.Bounds.Left + Theme.S(12), e.Bounds.Bottom - 1, e.Bounds.Right - Theme.S(12), e.Bounds.Bottom - 1);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var b = new SolidBrush(Theme.Category(it.Cat)))
            g.FillEllipse(b, e.Bounds.Left + Theme.S(14), e.Bounds.Top + Theme.S(13), Theme.S(8), Theme.S(8));
        // With a suggestion, the bold line shows the text → the first replacement, both passed
        // through Issue.Visible; without one it shows the raw text.
        string main = it.Repl.Count > 0 ? Issue.Visible(it.Text) + "  →  " + Issue.Visible(it.Repl[0]) : it.Text;
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(g, main, Theme.UiBold,
            new Rectangle(e.Bounds.Left + Theme.S(30), e.Bounds.Top + Theme.S(6), e.Bounds.Width - Theme.S(40), Theme.S(20)), Theme.Ink, flags);
        TextRenderer.DrawText(g, it.Message, Theme.UiSmall,
            new Rectangle(e.Bounds.Left + Theme.S(30), e.Bounds.Top + Theme.S(26), e.Bounds.Width - Theme.S(40), Theme.S(18)), Theme.Muted, flags);
    }
}

// ========================================================= LibreOffice тадбиқоти
static class LibreOffice
{
    // ---------------------------------------------------------------- late binding
    // LibreOffice орқали матнни OLE Automation билан ўқиш/ёзиш (ProgID бўйича).
    static object sm;

    /// <summary>
    /// COM methods are called by name through reflection, so no LibreOffice type library is needed
    /// at build time.
    /// </summary>
    static object Inv(object o, string m, params object[] a)
    {
        return o.GetType().InvokeMember(m, System.Reflection.BindingFlags.InvokeMethod, null, o, a);
    }
    static void Set(object o, string p, object v)
    {
        o.GetType().InvokeMember(p, System.Reflection.BindingFlags.SetProperty, null, o, new object[] { v });
    }

    /// <summary>
    /// Only a successful instance is cached; if the ProgID is missing or creation fails, sm stays
    /// null and each later call tries again.
    /// </summary>
    static object ServiceManager()
    {
        if (sm != null) return sm;
        try
        {
            var t = Type.GetTypeFromProgID("com.sun.star.ServiceManager");
            if (t != null) sm = Activator.CreateInstance(t);
        }
        catch { sm = null; }
        return sm;
    }

    /// <summary>
    /// The Desktop service's current component is returned, or null when there is none; exceptions
    /// here go up to the public callers, which catch them.
    /// </summary>
    static object CurrentDoc()
    {
        var s = ServiceManager();
        if (s == null) return null;
        var desk = Inv(s, "createInstance", "com.sun.star.frame.Desktop");
        return desk == null ? null : Inv(desk, "getCurrentComponent");
    }

    /// <summary>
    /// A document counts when getText returns an object; any COM error gives false.
    /// </summary>
    public static bool HasWriterDoc()
    {
        try { var d = CurrentDoc(); return d != null && Inv(d, "getText") != null; }
        catch { return false; }
    }

    /// <summary>
    /// Only the main body is read, without tables or frames; the result is null when there is no
    /// document or a call fails.
    /// </summary>
    public static string ReadDoc()
    {
        try
        {
            var d = CurrentDoc();
            if (d == null) return null;
            var t = Inv(d, "getText");
            return t == null ? null : (string)Inv(t, "getString");
        }
        catch { return null; }
    }

    /// <summary>
    /// Body text comes first, then every table cell, then every text frame, each followed by a
    /// newline. The result is null only when there is no document; a failure after that returns
    /// whatever was already gathered.
    /// </summary>
    public static string ReadAllText()
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            var doc = CurrentDoc(); if (doc == null) return null;
            var body = Inv(doc, "getText");
            if (body != null) sb.Append((string)Inv(body, "getString")).Append('\n');
            AppendCollection(doc, "getTextTables", sb, true);
            AppendCollection(doc, "getTextFrames", sb, false);
        }
        catch { }
        return sb.ToString();
    }

    /// <summary>
    /// Errors are caught here too, so a failing element ends only its own collection and keeps the
    /// text already appended.
    /// </summary>
    static void AppendCollection(object doc, string getter, System.Text.StringBuilder sb, bool isTable)
    {
        try
        {
            var col = Inv(doc, getter); if (col == null) return;
            int n = Convert.ToInt32(Inv(col, "getCount"));
            for (int i = 0; i < n; i++)
            {
                var el = Inv(col, "getByIndex", i);
                if (isTable)
                {
                    // Cells are read one at a time by name, in the order getCellNames returns
                    // them.
                    foreach (var name in (System.Collections.IEnumerable)Inv(el, "getCellNames"))
                    {
                        var cell = Inv(el, "getCellByName", Convert.ToString(name));
                        sb.Append((string)Inv(cell, "getString")).Append('\n');
                    }
                }
                else sb.Append((string)Inv(el, "getString")).Append('\n');
            }
        }
        catch { }
    }

    /// <summary>
    /// Очиқ ҳужжатда ҳар бир жуфлик учун ҳарф катталигига қараб алмаштириш
    /// (wholeWord бўлса — тўлиқ сўз бўйича). Қайтаради — жами алмаштирилган сони.
    /// </summary>
    public static int Replace(IList<string[]> pairs, bool wholeWord = false)
    {
        int total = 0;
        try
        {
            object doc = CurrentDoc();
            if (doc == null) return 0;
            foreach (var pr in pairs)
            {
                // Null or short pairs, an empty search string and pairs whose two sides are equal
                // are skipped.
                if (pr == null || pr.Length < 2 || string.IsNullOrEmpty(pr[0]) || pr[0] == pr[1]) continue;
                var desc = Inv(doc, "createReplaceDescriptor");
                Set(desc, "SearchCaseSensitive", true);
                if (wholeWord) Set(desc, "SearchWords", true);
                Set(desc, "SearchString", pr[0]);
                // A null replacement becomes an empty string, which deletes each match.
                Set(desc, "ReplaceString", pr[1] ?? "");
                // replaceAll returns the number of replacements made; an exception stops the
                // remaining pairs, but the count so far is still returned.
                total += Convert.ToInt32(Inv(doc, "replaceAll", desc));
            }
        }
        catch { }
        return total;
    }
}

}
