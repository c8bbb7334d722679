/*
 * Drives the main form through its modes, settings menu, hotkey and LibreOffice actions, with the
 * form supplied by Ui.WithForm. Results are checked on the form's items list, status text and the
 * stub office objects. LibreOffice is redirected through its private static sm field, which each
 * test restores to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Imlo.Stubs;
using Xunit;

namespace Imlo.Tests {
public class ModeTests {
    /// <summary>
    /// Flattens each item to "Cat:Text" so a whole result list compares as one array.
    /// </summary>
    static string[] Parts(MainForm form) { return form.items.Select(i => i.Cat + ":" + i.Text).ToArray(); }

    [Fact]
    public void StructureModesListTheParts() {
        Ui.WithForm(async form => {
            const string text = "Kitoblarimizni oʻqidik. Men kitobni oʻqidim.";
            form.editor.Text = text;
            form.modes.Selected = 1;
            await form.RunMode();
            // Take(6) checks only the first sentence's parts, root first and then suffixes in text
            // order.
            Assert.Equal(new[] { "root:Kitob", "suffix:lar", "suffix:imiz", "suffix:ni", "root:oʻqi", "suffix:dik" }, Parts(form).Take(6));
            // Start and End are UTF-16 indexes into the editor text with End exclusive, so every
            // item must slice back to its own text.
            Assert.All(form.items, i => Assert.Equal(i.Text, text.Substring(i.Start, i.End - i.Start)));
            form.list.SelectedIndex = 0;
            // Selecting a part shows its whole word split as root and suffixes joined by " + ",
            // with no New value to apply.
            Assert.Equal("Kitob + lar + imiz + ni", form.change.Old);
            Assert.Null(form.change.New);
            form.modes.Selected = 2;
            await form.RunMode();
            Assert.Equal(new[] { "toldiruvchi:Kitoblarimizni", "kesim:oʻqidik", "ega:Men", "toldiruvchi:kitobni", "kesim:oʻqidim" }, Parts(form));
            // Offsets count ʻ as one unit: "Kitoblarimizni" is 14, the space makes 15, "oʻqidik"
            // is 7 (22), then ". " ends at 24, where "Men" starts.
            Assert.Equal(24, form.items[2].Start);
        });
    }

    /// <summary>
    /// Clicks the first item with that exact text, and throws if there is none.
    /// </summary>
    static void Click(ToolStripItemCollection items, string text) { items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick(); }

    [Fact]
    public void SettingsMenuSavesAtOnceAndChecksAgain() {
        Ui.WithForm(async form => {
            var menu = form.SettingsMenu();
            Click(menu.Items, "Doim yuqorida");
            Click(((ToolStripMenuItem)menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Yozuv")).DropDownItems, "Kirill");
            // Loading from storage rather than reading the form proves each click saved at once.
            var saved = AppSettings.Load();
            Assert.True(saved.AlwaysOnTop);
            Assert.True(form.TopMost);
            Assert.Equal("cyrillic", saved.AutoScript);
            form.editor.Text = "Kitob";
            await form.RunMode();
            // With the automatic script set to Cyrillic, a Latin word gives one "script" item
            // whose first replacement is its Cyrillic form.
            Assert.Equal("script", form.items.Single().Cat);
            Assert.Equal("Китоб", form.items[0].Repl[0]);
        });
    }

    [Fact]
    public void HotkeyWithNothingSelectedReportsItAndKeepsTheClipboard() {
        Ui.WithForm(async form => {
            Clip.SetText("oldingi matn");
            var message = Message.Create(form.Handle, Native.WM_HOTKEY, new IntPtr(MainForm.HotkeyId), IntPtr.Zero);
            // WndProc is protected, so reflection delivers a hotkey message directly, with WParam
            // set to HotkeyId.
            typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { message });
            // The hotkey handler's work finishes asynchronously, so the test awaits hotkeyRun
            // before checking the result.
            await form.hotkeyRun;
            Assert.StartsWith("Matn belgilanmagan", form.tray.BalloonTipText);
            // The clipboard must still hold the earlier text after the run.
            Assert.Equal("oldingi matn", Clip.GetText());
        });
    }

    /// <summary>
    /// The private static field through which LibreOffice reaches the office service manager; tests
    /// set it to a stub.
    /// </summary>
    static readonly FieldInfo ServiceManager = typeof(LibreOffice).GetField("sm", BindingFlags.NonPublic | BindingFlags.Static);

    [Fact]
    public void LibreOfficeButtonFixesTheOpenDocument() {
        var doc = new OfficeDocument("Men maktabga bordm.");
        var table = new OfficeTable();
        table.Cells.Add(new KeyValuePair<string, OfficeText>("A1", new OfficeText("Kitobni o'qidi")));
        doc.Tables.Add(table);
        Ui.WithForm(async form => {
            await form.FixLibreOffice();
            Assert.StartsWith("LibreOffice Writer'da ochiq hujjat topilmadi", form.status.Text);
            ServiceManager.SetValue(null, new OfficeServiceManager(doc));
            // The finally block resets the stub even if the call fails, so no later test sees this
            // document.
            try { await form.FixLibreOffice(); }
            finally { ServiceManager.SetValue(null, null); }
            // The two fixes are the misspelt "bordm" in the body and the apostrophe in cell A1.
            Assert.Equal("Hujjatda 2 ta tuzatish kiritildi.", form.status.Text);
        });
        Assert.Equal("Men maktabga bordim.", doc.Body.Value);
        Assert.Equal("Kitobni oʻqidi", table.Cells[0].Value.Value);
    }

    [Fact]
    public void LibreOfficeReadsInOrderAndSkipsBadPairs() {
        var doc = new OfficeDocument("bir ikki");
        var table = new OfficeTable();
        table.Cells.Add(new KeyValuePair<string, OfficeText>("A1", new OfficeText("uch")));
        table.Cells.Add(new KeyValuePair<string, OfficeText>("B1", new OfficeText("toʻrt")));
        doc.Tables.Add(table);
        doc.Frames.Add(new OfficeText("besh"));
        ServiceManager.SetValue(null, new OfficeServiceManager(doc));
        try {
            // Text is read in the order body, table cells, frames, and each piece ends with a
            // newline.
            Assert.Equal("bir ikki\nuch\ntoʻrt\nbesh\n", LibreOffice.ReadAllText());
            var pairs = new List<string[]> { null, new[] { "bir" }, new[] { "", "x" }, new[] { "uch", "uch" }, new[] { "ikki", "Ikki" } };
            // Null, one-element, empty-source and unchanged pairs are skipped, so only
            // "ikki"→"Ikki" counts.
            Assert.Equal(1, LibreOffice.Replace(pairs));
            Assert.Equal("bir Ikki", doc.Body.Value);
        } finally { ServiceManager.SetValue(null, null); }
    }
}
}
