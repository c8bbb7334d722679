/*
 * Checks the window's life cycle: the draft is loaded on open and saved on quit, closing can hide
 * to the tray, and a screenshot is written as a PNG. The second argument to Ui.WithForm runs
 * before the form opens, as the draft assertion needs.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Imlo.Tests {
public class WindowTests {
    [Fact]
    public void OpensWithSavedDraftAndSavesItOnQuit() {
        Ui.WithForm(async form => {
            Assert.True(form.Visible);
            Assert.Equal("Salom, dunyo", form.editor.Text);
            form.editor.Text = "Yangi qoralama";
            // Quit must dispose the form and write the editor text to the draft file as UTF-8.
            form.Quit();
            Assert.True(form.IsDisposed);
            Assert.Equal("Yangi qoralama", File.ReadAllText(AppSettings.DraftFile, Encoding.UTF8));
        }, s => File.WriteAllText(AppSettings.DraftFile, "Salom, dunyo", Encoding.UTF8));
    }

    [Fact]
    public void ClosingWithStayInTrayHides() {
        Ui.WithForm(async form => {
            // With StayInTray set, Close hides the form without disposing it and stores that the
            // tray hint was shown.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            Assert.True(AppSettings.Load().TrayHintShown);
        }, s => s.StayInTray = true);
    }

    [Fact]
    public void ScreenshotWritesPng() {
        string path = Path.Combine(Path.GetTempPath(), "imlo-shot.png");
        // The old file is deleted first so that a leftover screenshot cannot pass the test.
        File.Delete(path);
        Ui.WithForm(async form => {
            form.editor.Text = "Men maktabga bordm.";
            await form.Screenshot(path, 0);
            Assert.True(form.IsDisposed);
        });
        byte[] png = File.ReadAllBytes(path);
        // A PNG file begins with the signature bytes 0x89 'P' 'N' 'G'.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { png[0], png[1], png[2], png[3] });
    }
}
}
