/*
 * Keeps the program's options, the user word list and the ignored-word set, loading them from
 * three text files in the roaming application data folder and writing each back in one replace
 * step. Load parses key=value lines, falls back to defaults for unknown or invalid values, and
 * records for each file whether reading succeeded. Save uses those flags: a file that could not be
 * read earlier is read again and merged, or left untouched if it still fails. Ignored entries are
 * escaped so that words containing line breaks survive one-entry-per-line storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Imlo {
// Sozlamalar, lug'at va e'tiborsiz ro'yxati — settings.ini/lugat.txt/etiborsiz.txt fayllari
class AppSettings {
    public const string DefaultServer = "https://spellcheck.example/imlo/";
    public string Server = DefaultServer;
    public string Apos = "auto";
    public bool Quotes = true;
    public string AutoScript = "off";
    public bool StayInTray = true;
    /// <summary>
    /// Server is the saved address, while ServerOverride lasts only for this run and, when not
    /// null, takes precedence in EffectiveServer.
    /// </summary>
    public string ServerOverride;            // --server bayrog'i — saqlanmaydi
    public string EffectiveServer { get { return ServerOverride ?? Server; } }
    public bool AutoCorrect;
    public bool AlwaysOnTop;
    public bool LiveMonitor;                 // yozayotganda tekshirish
    public bool TrayHintShown;               // traydagi birinchi yopish eslatmasi
    public List<string> Dictionary = new List<string>();
    public HashSet<string> Ignored = new HashSet<string>();
    /// <summary>
    /// These start true so an instance that never went through Load can still save. ReadLines sets
    /// one to false only when its file exists but every read attempt failed.
    /// </summary>
    bool iniLoaded = true, dictLoaded = true, ignoreLoaded = true;  // fayl o'qib bo'lingandi

    /// <summary>
    /// Any other autoscript value, including an empty one, is stored as "off".
    /// </summary>
    static bool ScriptOk(string v) { return v == "latin" || v == "cyrillic" || v == "new"; }

    // https, yoki http faqat localhost uchun. Noto'g'ri bo'lsa null qaytadi.
    public static string NormalizeServer(string url) {
        Uri u;
        // Null, relative or unparsable input yields null before any host check.
        if (url == null || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return null;
        string h = u.Host.ToLowerInvariant();
        // The IPv6 loopback is matched with brackets because Uri.Host keeps them for IPv6
        // literals.
        bool localhost = h == "localhost" || h == "127.0.0.1" || h == "[::1]";
        if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && localhost)) return null;
        // Credentials, a query string or a fragment each make the address invalid.
        if (u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0 || h.Length == 0) return null;
        string p = u.GetLeftPart(UriPartial.Path);
        if (p.EndsWith("/api.php", StringComparison.OrdinalIgnoreCase)) p = p.Substring(0, p.Length - 7);
        return p.EndsWith("/") ? p : p + "/";
    }

    static string Dir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Imlo"); }
    }
    static string Ini { get { return Path.Combine(Dir, "settings.ini"); } }
    static string DictFile { get { return Path.Combine(Dir, "lugat.txt"); } }
    static string IgnoreFile { get { return Path.Combine(Dir, "etiborsiz.txt"); } }
    public static string DraftFile { get { return Path.Combine(Dir, "draft.txt"); } }

    public static AppSettings Load() {
        var s = new AppSettings();
        // faylni o'qib bo'lmasa (bloklangan), mavjud holatni
        // boshlang'ich qiymatlar bilan ustiga yozib yubormaslik uchun — ok=false bilan qaytadi
        string[] lines = ReadLines(Ini, out s.iniLoaded);
        if (lines != null)
            foreach (var l in lines) {
                // The split is at the first '=', so a value may itself contain '='. Lines without
                // one are skipped, and a repeated key overwrites the earlier value.
                int eq = l.IndexOf('=');
                if (eq < 0) continue;
                string k = l.Substring(0, eq).Trim(), v = l.Substring(eq + 1).Trim();
                // An invalid saved address falls back to the default instead of keeping a broken
                // URL.
                if (k == "server") s.Server = NormalizeServer(v) ?? AppSettings.DefaultServer;
                else if (k == "apos") s.Apos = v;                 // har qanday qiymat saqlanadi
                else if (k == "quotes") s.Quotes = (v == "1");
                else if (k == "autocorrect") s.AutoCorrect = (v == "1");
                else if (k == "autoscript") s.AutoScript = ScriptOk(v) ? v : "off";
                else if (k == "tray") s.StayInTray = (v == "1");
                else if (k == "ontop") s.AlwaysOnTop = (v == "1");
                else if (k == "live") s.LiveMonitor = (v == "1");
                else if (k == "trayhint") s.TrayHintShown = (v == "1");
            }
        string[] words = ReadLines(DictFile, out s.dictLoaded);
        // A missing file keeps the empty list; a present one is cleaned and deduplicated.
        if (words != null) s.Dictionary = CleanWords(words);
        string[] ign = ReadLines(IgnoreFile, out s.ignoreLoaded);
        if (ign != null)
            s.Ignored = new HashSet<string>(ign.Where(x => x.Length > 0).Select(x => Unescape(x)));
        return s;
    }

    // o'qib bo'lmasa ok=false — chaqiruvchi mavjud holatni o'zgartirilgan hisoblamasligi uchun
    static string[] ReadLines(string path, out bool ok) {
        ok = true;
        // A missing file returns null with ok still true, so it counts as empty but writable.
        if (!File.Exists(path)) return null;
        // qisqa qulflash bo'lsa — qayta urinish
        for (int i = 0; i < 5; i++) {
            // Up to five attempts with 80 ms pauses between them and none after the last, so at
            // most about 320 ms of waiting.
            try { return File.ReadAllLines(path, Encoding.UTF8); }
            catch { if (i < 4) Thread.Sleep(80); }
        }
        ok = false;
        return null;
    }

    static List<string> CleanWords(IEnumerable<string> words) {
        // Line breaks become spaces before trimming, so "a\nb" is stored as "a b". Distinct keeps
        // the first occurrence and its order.
        return words.Select(w => w.Replace('\r', ' ').Replace('\n', ' ').Trim())
                    .Where(w => w.Length > 0).Distinct().ToList();
    }

    // qator oxiri so'z ichida bo'lsa — escape qilinadi
    static string Escape(string k) { return k.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n"); }
    static string Unescape(string k) {
        // Strings without a backslash are returned as they are.
        if (k.IndexOf('\\') < 0) return k;
        var sb = new StringBuilder();
        for (int i = 0; i < k.Length; i++) {
            char c = k[i];
            // Only \\, \n and \r are escape pairs. Any other backslash, including a trailing one,
            // is copied literally, so "a\\nb" decodes to a line break between a and b.
            if (c == '\\' && i + 1 < k.Length && (k[i + 1] == '\\' || k[i + 1] == 'n' || k[i + 1] == 'r')) {
                char n = k[++i];
                sb.Append(n == '\\' ? '\\' : (n == 'r' ? '\r' : '\n'));
            } else sb.Append(c);
        }
        return sb.ToString();
    }

    // o'qilmagan fayl avval diskdagisi bilan birlashtiriladi va faqat muvaffaqiyatda yoziladi.
    public void Save() {
        // If the folder cannot be created, nothing is saved.
        try { Directory.CreateDirectory(Dir); } catch { return; }
        if (iniLoaded) {
            // Keys are written in a fixed order, so any other keys present in the file are dropped
            // on save.
            var ini = new[] {
                "server=" + Server, "apos=" + Apos, "quotes=" + (Quotes ? 1 : 0),
                "tray=" + (StayInTray ? 1 : 0), "trayhint=" + (TrayHintShown ? 1 : 0),
                "autocorrect=" + (AutoCorrect ? 1 : 0), "autoscript=" + AutoScript,
                "ontop=" + (AlwaysOnTop ? 1 : 0), "live=" + (LiveMonitor ? 1 : 0) };
            WriteAtomic(Ini, ini);
        }
        if (!dictLoaded) {
            // On a successful re-read, entries from disk come first, then in-memory ones,
            // deduplicated together.
            string[] cur = ReadLines(DictFile, out dictLoaded);
            if (dictLoaded && cur != null) Dictionary = CleanWords(cur.Concat(Dictionary));
        }
        if (dictLoaded) WriteAtomic(DictFile, CleanWords(Dictionary));
        if (!ignoreLoaded) {
            string[] cur = ReadLines(IgnoreFile, out ignoreLoaded);
            if (ignoreLoaded && cur != null) foreach (var x in cur) if (x.Length > 0) Ignored.Add(Unescape(x));
        }
        // saqlash payti fayl o'qilmagan bo'lsa — mavjudni bosib yubormaslik uchun
        if (ignoreLoaded) WriteAtomic(IgnoreFile, Ignored.Skip(Math.Max(0, Ignored.Count - 1500)).Select(Escape).ToList());
    }

    // butun faylni bitta amalda almashtirish — yarim yozilgan fayl ko'rinmaydi
    static void WriteAtomic(string path, IEnumerable<string> lines) {
        // The temp file sits beside the target so that Replace or Move stays on the same volume.
        var tmp = path + ".tmp";
        try {
            File.WriteAllLines(tmp, lines, Encoding.UTF8);
            // The existing file is swapped in one call with no backup, ignoring metadata merge
            // errors. Any failure deletes the temp file and leaves the old file as it was, without
            // throwing.
            if (File.Exists(path)) File.Replace(tmp, path, null, true);
            else File.Move(tmp, path);
        } catch { try { File.Delete(tmp); } catch {} }
    }

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public static bool StartWithWindows {
        // True only when a value named Imlo exists under the current user's Run key.
        get { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("Imlo") != null; }
        // Stores the quoted executable path plus --tray, which Program reads to start in the tray.
        // Removal happens only if the value exists.
        set { using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
              if (value) k.SetValue("Imlo", "\"" + Application.ExecutablePath + "\" --tray");
              else if (k.GetValue("Imlo") != null) k.DeleteValue("Imlo"); }
    }
}
}
