using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Imlo {
// Asosiy oyna: muharrir, rejimlar, holat tasmasi, ro'yxat, tugmalar, tray va tezkor tugma
class MainForm : Form {
    internal const int HotkeyId = 1;
    internal readonly AppSettings settings;
    internal readonly Api api;
    internal readonly Editor editor = new Editor();
    internal readonly ModeSwitch modes = new ModeSwitch();
    internal readonly HealthStrip health = new HealthStrip();
    internal readonly IssueList list = new IssueList();
    internal readonly ChangeView change = new ChangeView();
    internal readonly RichTextBox detail = new RichTextBox();
    internal readonly Label status = new Label();
    internal readonly NotifyIcon tray = new NotifyIcon();
    readonly PillButton checkBtn = PillButton.Primary("Tekshirish"), officeBtn = new PillButton("LibreOffice"),
        settingsBtn = new PillButton("Sozlamalar"), applyBtn = PillButton.Primary("Tuzatish"),
        applyAllBtn = new PillButton("Hammasini tuzatish"), ignoreBtn = new PillButton("Eʼtiborsiz"),
        dictBtn = new PillButton("Lugʻatga"), copyBtn = new PillButton("Nusxa");
    readonly Timer live = new Timer { Interval = 1000 };
    readonly int showMessage = Native.RegisterWindowMessage("IMLO_SHOW_WINDOW");
    IntPtr trayIcon;
    bool quitting, startHidden;
    internal List<Issue> items = new List<Issue>();
    string itemsText;                        // ro'yxatdagi xatolar shu matnga tegishli
    int words, run;
    internal Task info = Task.CompletedTask, hotkeyRun = Task.CompletedTask;

    // tur -> muharrirdagi tagchiziq turi va rangi
    static readonly Dictionary<string, byte[]> Underlines = new Dictionary<string, byte[]> {
        { "spelling", new[] { Editor.U_WAVE, Editor.C_RED } },
        { "apostrophe", new[] { Editor.U_DOTTED, Editor.C_DARKYELLOW } },
        { "quotes", new[] { Editor.U_DOTTED, Editor.C_MAGENTA } },
        { "script", new[] { Editor.U_DASH, Editor.C_BLUE } },
        { "root", new[] { Editor.U_THICK, Editor.C_DARKBLUE } },
        { "suffix", new[] { Editor.U_DOTTED, Editor.C_DARKRED } },
        { "ega", new[] { Editor.U_SINGLE, Editor.C_DARKRED } },
        { "kesim", new[] { Editor.U_DOUBLE, Editor.C_GREEN } },
        { "toldiruvchi", new[] { Editor.U_DASH, Editor.C_DARKYELLOW } },
        { "aniqlovchi", new[] { Editor.U_WAVE, Editor.C_DARKMAGENTA } },
        { "hol", new[] { Editor.U_DASHDOT, Editor.C_DARKCYAN } },
    };
    // rejim -> afsona: tur, nomi, ma'nosi
    static readonly string[][][] Legends = {
        null,
        new[] { new[] { "root", "Oʻzak", "soʻzning asosiy, maʼno tashuvchi qismi" },
                new[] { "suffix", "Qoʻshimcha", "oʻzakka qoʻshilib shakl yoki maʼno beradi" } },
        new[] { new[] { "ega", "Ega", "kim? nima? — ish-harakat bajaruvchisi" },
                new[] { "kesim", "Kesim", "nima qildi? qanday? — gap oxirida" },
                new[] { "toldiruvchi", "Toʻldiruvchi", "kimni? nimaga? nimadan?" },
                new[] { "aniqlovchi", "Aniqlovchi", "qanday? kimning? qaysi?" },
                new[] { "hol", "Hol", "qayerda? qachon? qanday?" } },
    };

    public MainForm(AppSettings s) {
        settings = s;
        api = new Api(s.EffectiveServer);
        Text = "Imlo";
        BackColor = Theme.Bg;
        Font = Theme.Ui;
        ClientSize = new Size(Theme.S(1120), Theme.S(700));
        MinimumSize = new Size(Theme.S(900), Theme.S(560));
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(Theme.S(16), Theme.S(10), Theme.S(16), 0);
        TopMost = s.AlwaysOnTop;
        modes.Badge = -1;
        BuildLayout();
        BuildTray();
        try { if (File.Exists(AppSettings.DraftFile)) editor.Text = File.ReadAllText(AppSettings.DraftFile, Encoding.UTF8); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        checkBtn.Click += async (o, e) => await RunMode();
        modes.Changed += async (o, e) => await RunMode();
        applyBtn.Click += async (o, e) => { var it = Selected; if (it != null && it.Repl.Count > 0) await Apply(it, it.Repl[0]); };
        applyAllBtn.Click += async (o, e) => await ApplyAll();
        ignoreBtn.Click += (o, e) => Ignore();
        dictBtn.Click += (o, e) => AddToDictionary();
        copyBtn.Click += (o, e) => { if (Clip.SetText(editor.Text)) status.Text = "Matn nusxalandi."; };
        officeBtn.Click += async (o, e) => await FixLibreOffice();
        settingsBtn.Click += (o, e) => SettingsMenu().Show(settingsBtn, new Point(0, settingsBtn.Height));
        list.SelectedIndexChanged += (o, e) => ShowSelected();
        list.MouseDown += (o, e) => ReplacementMenu(e);
        editor.TextChanged += (o, e) => { if (!editor.Painting && settings.LiveMonitor) { live.Stop(); live.Start(); } };
        live.Tick += async (o, e) => await RunMode();
    }

    void BuildLayout() {
        var top = new Panel { Dock = DockStyle.Top, Height = Theme.S(58) };
        var title = new Label { Text = "Imlo", Font = Theme.UiTitle, ForeColor = Theme.Ink, AutoSize = true,
            Location = new Point(0, Theme.S(14)) };
        modes.Location = new Point(Theme.S(80), Theme.S(6));
        checkBtn.Location = new Point(modes.Right + Theme.S(14), Theme.S(10));
        var right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false,
            Padding = new Padding(0, Theme.S(10), 0, 0) };
        right.Controls.AddRange(new Control[] { officeBtn, settingsBtn });
        top.Controls.AddRange(new Control[] { title, modes, checkBtn, right });

        var editorCard = new Card { Dock = DockStyle.Fill, Padding = new Padding(Theme.S(20), Theme.S(18), Theme.S(8), Theme.S(18)) };
        editor.Dock = DockStyle.Fill;
        editor.HideSelection = false;
        editorCard.Controls.Add(editor);

        var side = new Card { Dock = DockStyle.Right, Width = Theme.S(440), Padding = new Padding(Theme.S(16), Theme.S(14), Theme.S(16), Theme.S(16)) };
        health.Dock = DockStyle.Top;
        list.Dock = DockStyle.Fill;
        change.Dock = DockStyle.Bottom;
        detail.Dock = DockStyle.Bottom;
        detail.Height = Theme.S(130);
        detail.ReadOnly = true;
        detail.BorderStyle = BorderStyle.None;
        detail.BackColor = Theme.Card;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Theme.S(88), Padding = new Padding(0, Theme.S(8), 0, 0) };
        buttons.Controls.AddRange(new Control[] { applyBtn, applyAllBtn, ignoreBtn, dictBtn, copyBtn });
        side.Controls.AddRange(new Control[] { list, change, detail, buttons, health });

        status.Dock = DockStyle.Bottom;
        status.Height = Theme.S(30);
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.ForeColor = Theme.Muted;
        status.Text = "Matnni yozing yoki qoʻying va «Tekshirish»ni bosing.";
        var gap = new Panel { Dock = DockStyle.Right, Width = Theme.S(14) };
        Controls.AddRange(new Control[] { editorCard, gap, side, top, status });
    }

    void BuildTray() {
        using (var bmp = new Bitmap(32, 32)) {
            using (var g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var p = Theme.Round(new RectangleF(1, 1, 30, 30), 8)) using (var b = new SolidBrush(Theme.Blue)) g.FillPath(b, p);
                using (var pen = new Pen(Color.White, 4f)) g.DrawLines(pen, new[] { new PointF(8, 17), new PointF(14, 23), new PointF(24, 10) });
            }
            trayIcon = bmp.GetHicon();
        }
        tray.Icon = Icon.FromHandle(trayIcon);
        tray.Text = "Imlo";
        var menu = new ContextMenuStrip();
        menu.Items.Add("Ochish", null, (o, e) => ShowFromTray());
        menu.Items.Add("Chiqish", null, (o, e) => Quit());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (o, e) => ShowFromTray();
        tray.Visible = true;
    }

    Issue Selected { get { return list.SelectedItem as Issue; } }

    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        info = LoadInfo();
    }

    async Task LoadInfo() {
        try { api.MaxTextLength = Api.Int(await api.Call("info", null), "max_text", Api.DefaultMaxText); }
        catch (ApiException ex) { status.Text = ex.Message; }
    }

    // ---------------------------------------------------------------- tekshiruv va rejimlar
    // Tekshiruv, tezkor tugma va LibreOffice uchun bitta chaqiruv va bitta filtr.
    internal async Task<Tuple<List<Issue>, int>> CheckText(string text) {
        int n = Api.CodePoints(text);
        if (n > api.MaxTextLength)
            throw new ApiException("Matn juda uzun: " + n + " belgi, koʻpi bilan " + api.MaxTextLength + " belgi tekshiriladi.");
        var r = await api.Call("check", new Dictionary<string, object> {
            { "text", text }, { "apos", settings.Apos }, { "quotes", settings.Quotes }, { "script", settings.AutoScript } });
        return Tuple.Create(Filter(Api.ParseIssues(r)), Api.Int(r, "words", 0));
    }

    List<Issue> Filter(IEnumerable<Issue> found) {
        return found.Where(i => !settings.Ignored.Contains(i.Key) &&
                                !(i.Cat == "spelling" && settings.Dictionary.Contains(i.Text))).ToList();
    }

    // Joriy rejimni muharrirdagi matnda ishga tushiradi; eskirgan javob tashlab yuboriladi.
    internal async Task RunMode(bool autoCorrect = true) {
        live.Stop();
        string text = editor.Text;
        int id = ++run, mode = modes.Selected;
        if (text.Trim().Length == 0) {
            Show(new List<Issue>(), text, 0);
            status.Text = "Matn yoʻq — avval matnni yozing yoki qoʻying.";
            return;
        }
        status.Text = "Jarayonda…";
        try {
            List<Issue> found;
            int w = 0;
            if (mode == 0) { var c = await CheckText(text); found = c.Item1; w = c.Item2; }
            else found = Api.ParseIssues(await api.Call(mode == 1 ? "morph" : "syntax",
                                                        new Dictionary<string, object> { { "text", text } }));
            if (id != run) return;
            if (editor.Text != text) { status.Text = "Matn oʻzgardi — qayta tekshiring."; return; }
            Show(found, text, w);
            if (mode == 0 && autoCorrect && settings.AutoCorrect && ApplyToEditor(found.Where(i => i.Sure)) > 0)
                await RunMode(false);
        } catch (ApiException ex) {
            if (id == run) status.Text = ex.Message;
        }
    }

    internal static int Score(int words, int issues) { return words <= 0 ? 100 : 100 * Math.Max(0, words - issues) / words; }

    void Show(List<Issue> found, string text, int w) {
        int mode = modes.Selected;
        items = found; itemsText = text; words = w;
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var i in found) list.Items.Add(i);
        list.EndUpdate();
        change.Old = ""; change.New = null; change.Invalidate();
        applyBtn.Enabled = applyAllBtn.Enabled = ignoreBtn.Enabled = dictBtn.Enabled = mode == 0;
        Mark();
        if (mode == 0) {
            modes.Badge = found.Count;
            health.Parts = found.GroupBy(i => i.Cat).ToDictionary(g => g.Key, g => (double)g.Count());
            health.OkPart = Math.Max(0, w - found.Count);
            health.Score = Score(w, found.Count);
            health.Label = found.Count == 0 ? "Xato yoʻq · " + w + " soʻz" : found.Count + " ta xato · " + w + " soʻz";
            health.Invalidate();
            modes.Invalidate();
            detail.Clear();
            status.Text = found.Count == 0 ? "Xato topilmadi." : found.Count + " ta xato topildi.";
        } else {
            detail.Rtf = Legend(mode);
            status.Text = found.Count + " ta boʻlak.";
        }
    }

    // har bir bandga bitta belgi; tanlangan band fonda ajralib turadi
    void Mark() {
        var sel = Selected;
        editor.ApplyMarks(items.Select(i => {
            byte[] u;
            if (!Underlines.TryGetValue(i.Cat ?? "", out u)) u = new[] { Editor.U_SINGLE, Editor.C_BLUE };
            return new Editor.Mark { Start = i.Start, Length = i.End - i.Start, Type = u[0], Color = u[1],
                                     Back = i == sel ? Theme.BlueSoft : Color.Empty };
        }).ToList());
    }

    static string RtfUnderline(byte type) {
        switch (type) {
            case Editor.U_DOUBLE: return "uldb";
            case Editor.U_DOTTED: return "uld";
            case Editor.U_DASH: return "uldash";
            case Editor.U_DASHDOT: return "uldashd";
            case Editor.U_WAVE: return "ulwave";
            case Editor.U_THICK: return "ulth";
            default: return "ul";
        }
    }

    static string Legend(int mode) {
        var r = new Rtf();
        foreach (var l in Legends[mode])
            r.Text(l[1], Theme.Ink, 10.5f, true, 0, RtfUnderline(Underlines[l[0]][0]), Theme.Category(l[0]))
             .Tab().Text(l[2], Theme.Muted).Par();
        return r.ToString();
    }

    void ShowSelected() {
        var it = Selected;
        if (it == null) return;
        bool structure = modes.Selected != 0;
        change.Old = structure ? it.Hint : it.Text;
        change.New = structure || it.Repl.Count == 0 ? null : it.Repl[0];
        change.Accent = Theme.Category(it.Cat);
        change.Invalidate();
        if (editor.Text == itemsText) { editor.Select(it.Start, it.End - it.Start); editor.ScrollToCaret(); }
        Mark();
        if (structure) { detail.Rtf = Legend(modes.Selected); return; }
        var r = new Rtf().Text(it.Message, Theme.Ink, 11f, true).Par();
        if (it.Hint.Length > 0) r.Text(it.Hint, Theme.Muted).Par();
        foreach (var s in it.Repl) r.Text("→  " + Issue.Visible(s), Theme.Blue, 10.5f, false, 1).Par(2f);
        detail.Rtf = r.ToString();
    }

    void ReplacementMenu(MouseEventArgs e) {
        int index = list.IndexFromPoint(e.Location);
        if (e.Button != MouseButtons.Right || modes.Selected != 0 || index < 0) return;
        list.SelectedIndex = index;
        var it = (Issue)list.Items[index];
        var menu = new ContextMenuStrip();
        foreach (var s in it.Repl) { var repl = s; menu.Items.Add(Issue.Visible(s), null, async (o, a) => await Apply(it, repl)); }
        if (menu.Items.Count > 0) menu.Show(list, e.Location);
    }

    // ---------------------------------------------------------------- tuzatish
    internal async Task Apply(Issue it, string repl) {
        if (editor.Text == itemsText) editor.ReplaceRange(it.Start, it.End - it.Start, repl);
        await RunMode();
    }

    internal async Task ApplyAll() {
        if (editor.Text == itemsText) ApplyToEditor(items);
        await RunMode();
    }

    // Matn oxiridan boshiga: avval qo'llanganiga tegib turgan band o'tkazib yuboriladi.
    internal static List<Issue> FixOrder(IEnumerable<Issue> found) {
        var done = new List<Issue>();
        foreach (var i in found.Where(x => x.Repl.Count > 0).OrderByDescending(x => x.Start).ThenByDescending(x => x.End))
            if (!done.Any(d => i.Start < d.End && d.Start < i.End)) done.Add(i);
        return done;
    }

    int ApplyToEditor(IEnumerable<Issue> found) {
        var fix = FixOrder(found);
        foreach (var i in fix) editor.ReplaceRange(i.Start, i.End - i.Start, i.Repl[0]);
        return fix.Count;
    }

    internal static string ApplyAll(string text, IEnumerable<Issue> found, out int count) {
        var sb = new StringBuilder(text);
        var fix = FixOrder(found).Where(i => i.End <= text.Length).ToList();
        foreach (var i in fix) sb.Remove(i.Start, i.End - i.Start).Insert(i.Start, i.Repl[0]);
        count = fix.Count;
        return sb.ToString();
    }

    internal void Ignore() {
        var it = Selected;
        if (it == null) return;
        settings.Ignored.Add(it.Key);
        settings.Save();
        Show(Filter(items), itemsText, words);
    }

    internal void AddToDictionary() {
        var it = Selected;
        if (it == null || it.Cat != "spelling") return;
        if (!settings.Dictionary.Contains(it.Text)) settings.Dictionary.Add(it.Text);
        settings.Save();
        Show(Filter(items), itemsText, words);
    }

    // ---------------------------------------------------------------- sozlamalar
    internal ContextMenuStrip SettingsMenu() {
        var m = new ContextMenuStrip();
        Toggle(m, "Avtomatik tuzatish", settings.AutoCorrect, v => settings.AutoCorrect = v, false);
        Toggle(m, "Yozayotganda tekshirish", settings.LiveMonitor, v => settings.LiveMonitor = v, false);
        Toggle(m, "Qoʻshtirnoqni «…» ga", settings.Quotes, v => settings.Quotes = v, true);
        Toggle(m, "Yopilganda trayda qolish", settings.StayInTray, v => settings.StayInTray = v, false);
        Toggle(m, "Doim yuqorida", settings.AlwaysOnTop, v => { settings.AlwaysOnTop = v; TopMost = v; }, false);
        Toggle(m, "Windows bilan birga ishga tushish", AppSettings.StartWithWindows, v => AppSettings.StartWithWindows = v, false);
        Choice(m, "Tutuq belgisi", new[] { "auto", "'", "’" }, new[] { "Avtomatik (ʻ va ʼ)", "'", "’" },
               settings.Apos, v => settings.Apos = v);
        Choice(m, "Yozuv", new[] { "off", "latin", "cyrillic", "new" }, new[] { "Oʻzgartirmaslik", "Lotin", "Kirill", "Yangi lotin" },
               settings.AutoScript, v => settings.AutoScript = v);
        return m;
    }

    void Toggle(ContextMenuStrip m, string text, bool value, Action<bool> set, bool recheck) {
        var item = new ToolStripMenuItem(text) { Checked = value };
        item.Click += (o, e) => Changed(() => set(!value), recheck);
        m.Items.Add(item);
    }

    void Choice(ContextMenuStrip m, string text, string[] values, string[] names, string current, Action<string> set) {
        var parent = new ToolStripMenuItem(text);
        for (int i = 0; i < values.Length; i++) {
            string v = values[i];
            var item = new ToolStripMenuItem(names[i]) { Checked = v == current };
            item.Click += (o, e) => Changed(() => set(v), true);
            parent.DropDownItems.Add(item);
        }
        m.Items.Add(parent);
    }

    async void Changed(Action set, bool recheck) {
        set();
        settings.Save();
        if (recheck && modes.Selected == 0) await RunMode();
    }

    // ---------------------------------------------------------------- LibreOffice
    internal async Task FixLibreOffice() {
        if (!LibreOffice.HasWriterDoc()) { status.Text = "LibreOffice Writer'da ochiq hujjat topilmadi."; return; }
        status.Text = "Jarayonda…";
        try {
            var found = (await CheckText(LibreOffice.ReadAllText())).Item1.Where(i => i.Repl.Count > 0).ToList();
            Func<bool, List<string[]>> pairs = spelling =>
                found.Where(i => (i.Cat == "spelling") == spelling).Select(i => new[] { i.Text, i.Repl[0] }).ToList();
            int n = LibreOffice.Replace(pairs(true), true) + LibreOffice.Replace(pairs(false));
            status.Text = n == 0 ? "Hujjatda tuzatiladigan xato topilmadi." : "Hujjatda " + n + " ta tuzatish kiritildi.";
        } catch (ApiException ex) {
            status.Text = ex.Message;
        }
    }

    // ---------------------------------------------------------------- tezkor tugma Ctrl+Alt+I
    // Boshqa dasturdagi belgilangan matn: nusxa, tekshiruv, hammasini tuzatish, qaytarib qo'yish.
    async Task FixSelection() {
        IntPtr target = Native.GetForegroundWindow();
        int pid;
        Native.GetWindowThreadProcessId(target, out pid);
        if (pid == Process.GetCurrentProcess().Id) return;
        for (int i = 0; i < 40 && Native.ModifiersDown(); i++) await Task.Delay(50);
        bool readable;
        var saved = Clip.Snapshot(out readable);
        uint seq = Native.GetClipboardSequenceNumber();
        Native.CtrlKey('C');
        for (int i = 0; i < 20 && Native.GetClipboardSequenceNumber() == seq; i++) await Task.Delay(50);
        string text = Native.GetClipboardSequenceNumber() == seq ? null : Clip.GetText();
        string report;
        if (string.IsNullOrEmpty(text)) report = "Matn belgilanmagan — avval matnni belgilang.";
        else {
            try {
                int n;
                string fixedText = ApplyAll(text, (await CheckText(text)).Item1, out n);
                if (n > 0 && Clip.SetText(fixedText)) {
                    Native.SetForegroundWindow(target);
                    Native.CtrlKey('V');
                    await Task.Delay(300);
                }
                report = n == 0 ? "Xato topilmadi." : n + " ta tuzatish kiritildi.";
            } catch (ApiException ex) {
                report = ex.Message;
            }
        }
        if (readable) Clip.Restore(saved);
        Report(report);
    }

    void Report(string text) {
        tray.BalloonTipTitle = "Imlo";
        tray.BalloonTipText = text;
        tray.ShowBalloonTip(3000);
    }

    // ---------------------------------------------------------------- oyna, tray va chiqish
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        Native.RegisterHotKey(Handle, HotkeyId, Native.MOD_CONTROL | Native.MOD_ALT | Native.MOD_NOREPEAT, 'I');
    }

    protected override void WndProc(ref Message m) {
        if (m.Msg == showMessage && showMessage != 0) { ShowFromTray(); return; }
        if (m.Msg == Native.WM_HOTKEY && m.WParam.ToInt32() == HotkeyId) { hotkeyRun = FixSelection(); return; }
        base.WndProc(ref m);
    }

    public void StartInTray() { startHidden = true; }

    protected override void SetVisibleCore(bool value) {
        if (startHidden && value) {
            startHidden = false;
            value = false;
            if (!IsHandleCreated) CreateHandle();
        }
        base.SetVisibleCore(value);
    }

    internal void ShowFromTray() {
        Show();
        if (Native.IsIconic(Handle)) Native.ShowWindow(Handle, Native.SW_RESTORE);
        Activate();
        Native.SetForegroundWindow(Handle);
    }

    internal void Quit() {
        quitting = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        if (!quitting && settings.StayInTray && e.CloseReason == CloseReason.UserClosing) {
            e.Cancel = true;
            Hide();
            if (!settings.TrayHintShown) {
                Report("Imlo trayda ishlashda davom etadi. Ctrl+Alt+I — belgilangan matnni tuzatadi.");
                settings.TrayHintShown = true;
                settings.Save();
            }
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.DraftFile));
            File.WriteAllText(AppSettings.DraftFile, editor.Text, Encoding.UTF8);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        settings.Save();
        Native.UnregisterHotKey(Handle, HotkeyId);
        tray.Visible = false;
        tray.Dispose();
        Native.DestroyIcon(trayIcon);
        base.OnFormClosed(e);
    }

    // Rejimni tanlaydi, ishga tushiradi, oynani PNG ga saqlaydi va dasturni yopadi.
    public async Task Screenshot(string path, int mode) {
        modes.Selected = mode;
        modes.Invalidate();
        await info;
        if (editor.Text.Trim().Length > 0) await RunMode();
        if (items.Count > 0) list.SelectedIndex = 0;
        Refresh();
        using (var bmp = new Bitmap(Width, Height)) {
            bool printed;
            using (var g = Graphics.FromImage(bmp)) {
                IntPtr hdc = g.GetHdc();
                printed = Native.PrintWindow(Handle, hdc, 0);
                g.ReleaseHdc(hdc);
            }
            if (!printed) {
                // DrawToBitmap of some runtimes leaves the children out, so each one is drawn in its place.
                Point client = PointToScreen(Point.Empty);
                DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                DrawChildren(this, bmp, new Point(client.X - Left, client.Y - Top));
            }
            bmp.Save(path, ImageFormat.Png);
        }
        Quit();
    }

    static void DrawChildren(Control parent, Bitmap bmp, Point at) {
        for (int i = parent.Controls.Count - 1; i >= 0; i--) {
            var c = parent.Controls[i];
            if (!c.Visible) continue;
            var place = new Point(at.X + c.Left, at.Y + c.Top);
            c.DrawToBitmap(bmp, new Rectangle(place, c.Size));
            DrawChildren(c, bmp, place);
        }
    }
}
}
