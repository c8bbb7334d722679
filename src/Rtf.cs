/*
 * Builds an RTF document string in memory. Text, Par and Tab append to a body buffer, and Text
 * also collects colors. ToString then prepends a header with a fixed two-font table, the color
 * table in first-use order and default paragraph settings. It reflects everything appended so far,
 * so it can be called at any point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace Imlo {
class Rtf {
    readonly StringBuilder sb = new StringBuilder();
    readonly List<Color> colors = new List<Color>();

    /// <summary>
    /// Returns a 1-based index because entry 0 is the empty automatic color before the table's
    /// first ';'. The first new color gets 1, and a repeated color reuses its index.
    /// </summary>
    int ColorIndex(Color c) {
        int i = colors.IndexOf(c);
        if (i < 0) { colors.Add(c); i = colors.Count - 1; }
        return i + 1;
    }

    public static string Escape(string s) {
        var b = new StringBuilder();
        foreach (char c in s) {
            if (c == '\\' || c == '{' || c == '}') b.Append('\\').Append(c);
            else if (c == '\n') b.Append("\\line ");
            else if (c > 127) b.Append("\\u").Append((short)c).Append('?');
            else b.Append(c);
        }
        return b.ToString();
    }

    // font: f0 (Segoe UI) yoki f1 (Georgia); size — nuqtada, RTF da fs yarim nuqta
    public Rtf Text(string text, Color color, float size = 10f, bool bold = false, int font = 0, string underline = null, Color? ulColor = null) {
        // Font sizes are truncated after doubling: 10 pt gives \fs20 and 10.25 pt also gives
        // \fs20.
        sb.Append("{\\f").Append(font).Append("\\fs").Append((int)(size * 2)).Append("\\cf").Append(ColorIndex(color));
        if (bold) sb.Append("\\b");
        if (underline != null) {
            // underline is appended as a raw control word after the backslash, so callers must
            // pass a valid RTF word.
            sb.Append('\\').Append(underline);
            if (ulColor.HasValue) sb.Append("\\ulc").Append(ColorIndex(ulColor.Value));
        }
        // The space ends the last control word, so text beginning with a letter is not read as
        // part of it.
        sb.Append(' ').Append(Escape(text)).Append('}');
        return this;
    }

    /// <summary>
    /// Spacing is in twips, so 4 pt gives \sa80. The header's line spacing and tab stop stay.
    /// </summary>
    public Rtf Par(float spaceAfter = 4f) { sb.Append("\\par\\sa").Append((int)(spaceAfter * 20)).Append(' '); return this; }
    public Rtf Tab() { sb.Append("\\tab "); return this; }

    public override string ToString() {
        // The font table fixes f0 and f1 as the only valid values for Text's font argument.
        var head = new StringBuilder("{\\rtf1\\ansi\\ansicpg1252\\deff0" +
            "{\\fonttbl{\\f0\\fswiss Segoe UI;}{\\f1\\froman Georgia;}}{\\colortbl;");
        foreach (var c in colors)
            head.Append("\\red").Append(c.R).Append("\\green").Append(c.G).Append("\\blue").Append(c.B).Append(';');
        // \sl300 with \slmult1 gives 1.25 line spacing, and \tx2600 puts a tab stop at 2600 twips.
        head.Append("}\\pard\\sa80\\sl300\\slmult1\\tx2600 ");
        return head + sb.ToString() + "}";
    }
}
}
