/*
 * Calls the local server through Api and checks the info limits, error statuses and check offsets.
 * Ui.Server is the running endpoint shared by the tests, and LocalServer.Start gives a new
 * endpoint after Stop.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Imlo.Tests {
public class ServerTests {
    static Dictionary<string, object> Body(string text) { return new Dictionary<string, object> { { "text", text } }; }

    [Fact]
    public async Task LocalServerAnswersInfo() {
        Assert.NotNull(Ui.Server);
        // Stop followed by Start must bring up a server that still reports a 20000-character
        // max_text.
        Assert.Equal(20000, Api.Int(await new Api(Ui.Server).Call("info", null), "max_text"));
        LocalServer.Stop();
        Assert.Equal(20000, Api.Int(await new Api(LocalServer.Start()).Call("info", null), "max_text"));
    }

    [Fact]
    public async Task ErrorsCarryTheServersReason() {
        var api = new Api(Ui.Server);
        // 20001 characters is one over the limit, so the server refuses the text with status 413.
        var tooLong = await Assert.ThrowsAsync<ApiException>(() => api.Call("check", Body(new string('a', 20001))));
        Assert.Equal(413, tooLong.Status);
        // The error message names both the length that was sent and the limit.
        Assert.Equal("Matn juda uzun: 20001 belgi, koʻpi bilan 20000", tooLong.Message);
        var unknown = await Assert.ThrowsAsync<ApiException>(() => api.Call("foo", Body("")));
        Assert.Equal(400, unknown.Status);
        // An unknown action gives status 400, and its message names the action.
        Assert.Equal("Nomaʼlum amal: foo", unknown.Message);
    }

    [Fact]
    public async Task OffsetsAreUtf16UnitsOfTheTextSent() {
        // The emoji is a surrogate pair taking two UTF-16 units, so offsets after it only match if
        // the server counts units rather than code points.
        const string text = "😀 kitb, Men o'qidi китобб";
        var r = await new Api(Ui.Server).Call("check", new Dictionary<string, object> {
            { "text", text }, { "apos", "auto" }, { "quotes", true }, { "script", "off" } });
        var found = Api.ParseIssues(r);
        Assert.Equal(new[] { "spelling:kitb", "apostrophe:o'qidi", "spelling:китобб" }, found.Select(i => i.Cat + ":" + i.Text));
        Assert.All(found, i => Assert.Equal(i.Text, text.Substring(i.Start, i.End - i.Start)));
        Assert.Equal("oʻqidi", found[1].Repl[0]);
        Assert.Contains("kitob", found[0].Repl);
        // The count of 4 covers kitb, Men, o'qidi and китобб, which shows the emoji is not counted
        // as a word.
        Assert.Equal(4, Api.Int(r, "words"));
    }
}
}
