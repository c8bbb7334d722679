using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Imlo.Tests {
public class CheckTests {
    const string Text = "Men maktabga bordm, \"kitob\" o'qidi.";

    static string[] Cats(MainForm form) { return form.items.Select(i => i.Cat).ToArray(); }

    [Fact]
    public void CheckListsCountsAndScores() {
        Ui.WithForm(async form => {
            form.editor.Text = Text;
            await form.RunMode();
            Assert.Equal(new[] { "spelling", "quotes", "apostrophe" }, Cats(form));
            Assert.Equal("bordm", Text.Substring(form.items[0].Start, form.items[0].End - form.items[0].Start));
            Assert.Equal(3, form.list.Items.Count);
            Assert.Equal(3, form.modes.Badge);
            Assert.Equal(40, form.health.Score);
            Assert.Equal(2, form.health.OkPart);
        });
    }

    [Fact]
    public void ApplyChangesTheTextAndChecksAgain() {
        Ui.WithForm(async form => {
            form.editor.Text = Text;
            await form.RunMode();
            await form.Apply(form.items[0], "bordim");
            Assert.Equal("Men maktabga bordim, \"kitob\" o'qidi.", form.editor.Text);
            Assert.Equal(new[] { "quotes", "apostrophe" }, Cats(form));
            await form.ApplyAll();
            Assert.Equal("Men maktabga bordim, «kitob» oʻqidi.", form.editor.Text);
            Assert.Empty(form.items);
            Assert.Equal(100, form.health.Score);
            form.health.Dock = DockStyle.None;
            form.health.Width = Theme.S(230) - 1;
            using (var bmp = new Bitmap(form.health.Width, form.health.Height))
                form.health.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
        });
    }

    [Fact]
    public void IgnoredAndDictionaryWordsStayAway() {
        Ui.WithForm(async form => {
            form.editor.Text = Text;
            await form.RunMode();
            form.list.SelectedIndex = 2;
            form.Ignore();
            form.list.SelectedIndex = 0;
            form.AddToDictionary();
            await form.RunMode();
            Assert.Equal(new[] { "quotes" }, Cats(form));
            var saved = AppSettings.Load();
            Assert.Contains("apostrophe|o'qidi", saved.Ignored);
            Assert.Contains("bordm", saved.Dictionary);
        });
    }

    [Fact]
    public void EmptyAndTooLongTextsAreRefusedBeforeSending() {
        Ui.WithForm(async form => {
            await form.RunMode();
            Assert.StartsWith("Matn yoʻq", form.status.Text);
            form.editor.Text = Text;
            form.api.MaxTextLength = 10;
            await form.RunMode();
            Assert.StartsWith("Matn juda uzun: 35 belgi", form.status.Text);
            Assert.Empty(form.items);
        });
    }

    [Fact]
    public void AutoCorrectAppliesSureItems() {
        Ui.WithForm(async form => {
            form.editor.Text = Text;
            await form.RunMode();
            Assert.Equal("Men maktabga bordm, «kitob» oʻqidi.", form.editor.Text);
            Assert.Equal(new[] { "spelling" }, Cats(form));
        }, s => s.AutoCorrect = true);
    }

    [Fact]
    public void LiveMonitorChecksAfterAnEdit() {
        Ui.WithForm(async form => {
            form.editor.Text = Text;
            await Task.Delay(2500);
            Assert.Equal(3, form.items.Count);
        }, s => s.LiveMonitor = true);
    }

    static Issue Item(int start, int end, params string[] repl) { var i = new Issue { Start = start, End = end }; i.Repl.AddRange(repl); return i; }

    [Fact]
    public void ApplyAllGoesFromTheEndAndSkipsOverlaps() {
        int count;
        var found = new List<Issue> { Item(0, 3, "X"), Item(2, 5, "Y"), Item(6, 7, "Z"), Item(7, 8) };
        Assert.Equal("abYfZh", MainForm.ApplyAll("abcdefgh", found, out count));
        Assert.Equal(2, count);
    }

    [Fact]
    public void ScoreIsTheShareOfWordsWithoutIssues() {
        Assert.Equal(100, MainForm.Score(0, 0));
        Assert.Equal(40, MainForm.Score(5, 3));
        Assert.Equal(0, MainForm.Score(2, 5));
    }
}
}
