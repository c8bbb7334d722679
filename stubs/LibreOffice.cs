// Stand-in for LibreOffice's automation objects: ServiceManager -> Desktop -> the current Writer
// document, with its body text, text tables and text frames held in memory, and a replace descriptor
// whose replaceAll searches case-sensitively and, when asked, whole words only. LibreOffice
// (src/ControlsExtra.cs) calls these members by name. Mono has no COM, so only a test hands this in,
// through LibreOffice's private field sm.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Imlo.Stubs {
public class OfficeServiceManager {
    readonly OfficeDocument doc;
    public OfficeServiceManager(OfficeDocument doc) { this.doc = doc; }
    public object createInstance(string name) { return name == "com.sun.star.frame.Desktop" ? new OfficeDesktop(doc) : null; }
}

public class OfficeDesktop {
    readonly OfficeDocument doc;
    public OfficeDesktop(OfficeDocument doc) { this.doc = doc; }
    public object getCurrentComponent() { return doc; }
}

public class OfficeText {
    public string Value;
    public OfficeText(string value) { Value = value; }
    public string getString() { return Value; }
}

public class OfficeCollection {
    readonly object[] items;
    public OfficeCollection(IEnumerable<object> items) { this.items = items.ToArray(); }
    public int getCount() { return items.Length; }
    public object getByIndex(int i) { return items[i]; }
}

public class OfficeTable {
    // cell name ("A1") -> cell, in the table's order
    public readonly List<KeyValuePair<string, OfficeText>> Cells = new List<KeyValuePair<string, OfficeText>>();
    public string[] getCellNames() { return Cells.Select(c => c.Key).ToArray(); }
    public object getCellByName(string name) { return Cells.First(c => c.Key == name).Value; }
}

public class ReplaceDescriptor {
    public bool SearchCaseSensitive { get; set; }
    public bool SearchWords { get; set; }
    public string SearchString { get; set; }
    public string ReplaceString { get; set; }
}

public class OfficeDocument {
    public readonly OfficeText Body;
    public readonly List<OfficeTable> Tables = new List<OfficeTable>();
    public readonly List<OfficeText> Frames = new List<OfficeText>();
    public OfficeDocument(string body) { Body = new OfficeText(body); }

    public object getText() { return Body; }
    public object getTextTables() { return new OfficeCollection(Tables); }
    public object getTextFrames() { return new OfficeCollection(Frames); }
    public object createReplaceDescriptor() { return new ReplaceDescriptor(); }

    // Replaces in the body, every cell and every frame; returns how many matches were replaced.
    public int replaceAll(ReplaceDescriptor d) {
        string pattern = Regex.Escape(d.SearchString);
        if (d.SearchWords) pattern = @"(?<![\p{L}\p{Nd}])" + pattern + @"(?![\p{L}\p{Nd}])";
        var re = new Regex(pattern, d.SearchCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        int count = 0;
        var texts = new[] { Body }.Concat(Tables.SelectMany(t => t.Cells.Select(c => c.Value))).Concat(Frames);
        foreach (var t in texts) t.Value = re.Replace(t.Value, m => { count++; return d.ReplaceString; });
        return count;
    }
}
}
