/*
 * Wraps a JSON-over-HTTP API and turns its replies into Issue objects. Call serializes the body,
 * runs the blocking Send on a pool thread, and guards the whole call with a watchdog that can
 * abort the request. Send maps transport failures and HTTP error statuses to ApiException through
 * ErrorFor and TryParse. A successful reply comes back as a loosely typed dictionary. ParseIssues
 * and the lenient accessors (AsList, Str, Int, Bool, Dicts) read that dictionary without null
 * checks at each step. Each Issue holds one finding: a span Start..End, its text, its rule and its
 * replacement strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Imlo
{
    /// <summary>
    /// One finding reported by the server. Issue does not check its own span; ParseIssues discards
    /// items with a negative Start or with End before Start.
    /// </summary>
    internal class Issue
    {
        public string Id, Cat, Rule, Text, Message, Hint, Sev;
        public int Start, End;
        public bool Sure;
        public List<string> Repl = new List<string>();

        /// Matnni oʻzgartirmaydi, faqat koʻrinadigan shaklini qaytaradi —
        /// boʻsh joy koʻrinmay qolmasin.
        public static string Visible(string s)
        {
            // An empty replacement gets a deletion label. A string that is all whitespace, or that
            // starts or ends with a space, has every space replaced by ␣. For example " a" becomes
            // "␣a", while "a b" is left unchanged.
            if (s.Length == 0) return "(oʻchirish)";
            return s.Trim().Length == 0 || s.EndsWith(" ") || s.StartsWith(" ") ? s.Replace(' ', '␣') : s;
        }
        /// <summary>
        /// The key contains only the rule and the text, so two issues with the same rule and the
        /// same text share a key at any position.
        /// </summary>
        public string Key { get { return Rule + "|" + Text; } }       // barqaror kalit
        public override string ToString() { return Text; }
    }

    internal class ApiException : Exception
    {
        /// <summary>
        /// Status is 0 whenever no HTTP response arrived. Otherwise it holds the HTTP status set by
        /// ErrorFor.
        /// </summary>
        public readonly int Status;          // 0 = server bilan aloqa yoʻq / shunga oʻxshash
        public ApiException(string m, int status = 0) : base(m) { Status = status; }
    }

    internal class Api
    {
        public const int DefaultMaxText = 20000;

        public readonly string BaseUrl;
        public int MaxTextLength = DefaultMaxText;

        const int TimeoutMs = 30000;
        const string NoConnection = "Server bilan aloqa yoʻq. Internetni tekshiring.";
        const string TimedOut = "Server bilan aloqa yoʻq: javob kutish vaqti tugadi.";

        /// <summary>
        /// The static constructor sets TLS 1.2 for the whole process before the first Api is used,
        /// and this affects every ServicePointManager-based request.
        /// </summary>
        static Api() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }

        /// <summary>
        /// If NormalizeServer returns null, the default server is used. The request URL appends
        /// "api.php" directly to BaseUrl, so the normalized form decides the path.
        /// </summary>
        public Api(string baseUrl) { BaseUrl = AppSettings.NormalizeServer(baseUrl) ?? AppSettings.DefaultServer; }

        /// <summary>
        /// A fresh serializer is made per use. MaxJsonLength is raised to int.MaxValue so large
        /// replies are not rejected by the default limit.
        /// </summary>
        static JavaScriptSerializer NewJson()
        { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 }; }

        /// POST {action,...} (body==null boʻlsa GET). Butun chaqiruv 35 s da uzilib qoladi —
        /// tarmoq toʻxtab qolsa ham UI "Jarayonda…" holatida abadiy qolib ketmaydi.
        public async Task<Dictionary<string, object>> Call(string action, Dictionary<string, object> body)
        {
            // When body is null, data is null, and Send then issues a GET with no content.
            byte[] data = body == null ? null : Encoding.UTF8.GetBytes(NewJson().Serialize(body));
            string url = BaseUrl + "api.php?action=" + Uri.EscapeDataString(action);

            // GetResponse/GetResponseStream bloklaydi → ular thread puliga tushsin,
            // UI thread'ida tarmoq kutilmasin (aks holda WinForms muzlaydi).
            object gate = new object();
            HttpWebRequest req = null;     // taymer aynan shu soʻrovni uzsin
            bool abandoned = false;
            // doCall runs on a pool thread. It publishes the request under gate so the watchdog
            // can abort it. If the watchdog has already fired, doCall throws before sending
            // anything.
            Func<Dictionary<string, object>> doCall = delegate
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                lock (gate)
                {
                    if (abandoned) throw new ApiException(TimedOut);  // taymer ulgurib qolgan boʻlsa, soʻrov yuborilmaydi
                    req = r;
                }
                return Send(r, data);
            };
            Task<Dictionary<string, object>> t = Task.Run(doCall);
            // The watchdog waits TimeoutMs + 5000 = 35 s. That is longer than the 30 s
            // per-operation timeouts in Send, so Send's own timeout normally reports first. The
            // watchdog catches calls whose steps each stay under 30 s but together run longer.
            Task done = await Task.WhenAny(t, Task.Delay(TimeoutMs + 5000));

            if (done != t)
            {
                // Both sides take the same lock, so the outcome is one of two: doCall sees
                // abandoned and never sends, or req is already set and gets aborted here.
                lock (gate)
                {
                    abandoned = true;
                    if (req != null) { try { req.Abort(); } catch { } }   // ulanish ochiq qolmasin
                }
                // The continuation observes a late fault, so the abandoned task does not leave an
                // unobserved exception behind.
                t.ContinueWith(delegate(Task<Dictionary<string, object>> x) { return x.Exception; },
                               TaskContinuationOptions.OnlyOnFaulted);  // kechikkan vazifaning xatosi
                                                                        // kuzatilgan deb belgilansin
                throw new ApiException(TimedOut);
            }
            // Awaiting t rethrows whatever ApiException Send raised.
            return await t;
        }

        /// <summary>
        /// Send blocks while it configures the request, writes the UTF-8 JSON body, reads the whole
        /// response as UTF-8 and parses it. Each error path ends in an ApiException.
        /// </summary>
        static Dictionary<string, object> Send(HttpWebRequest req, byte[] data)
        {
            req.Method = data == null ? "GET" : "POST";
            req.UserAgent = "Imlo-Windows/" + Program.Version;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            string text;
            try
            {
                if (data != null)
                {
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = rd.ReadToEnd();
            }
            catch (WebException we)
            {
                // When there is no HTTP response, Timeout or RequestCanceled produces TimedOut
                // (this includes an Abort from the watchdog). Any other status produces
                // NoConnection, with Status left at 0.
                HttpWebResponse hr = we.Response as HttpWebResponse;
                if (hr == null)
                    throw new ApiException(we.Status == WebExceptionStatus.Timeout ||
                                           we.Status == WebExceptionStatus.RequestCanceled
                                           ? TimedOut : NoConnection);
                int status = (int)hr.StatusCode;
                string t = "";
                // The error body is read on a best-effort basis. If reading fails, t stays empty
                // and ErrorFor falls back to a generic message.
                try { using (hr) using (StreamReader rd = new StreamReader(hr.GetResponseStream(), Encoding.UTF8)) t = rd.ReadToEnd(); }
                catch { }
                throw ErrorFor(status, TryParse(t));
            }
            catch (Exception)
            {
                // The ApiException thrown inside the WebException handler is not caught by this
                // sibling catch. Only other failures from the try block become NoConnection.
                throw new ApiException(NoConnection);
            }

            // A body that is not a JSON object fails here. A reply whose status is OK but which
            // carries an "error" key still becomes an exception, with Status 0.
            Dictionary<string, object> reply = TryParse(text);
            if (reply == null) throw new ApiException("Server javobini oʻqib boʻlmadi");
            if (reply.ContainsKey("error")) throw new ApiException(Convert.ToString(reply["error"]));
            return reply;
        }

        /// HTTP holat kodi boʻyicha foydalanuvchiga tushunarli xabar — texnik kod ham koʻrinadi.
        static ApiException ErrorFor(int status, Dictionary<string, object> err)
        {
            // A 429 status always wins, even over a message from the server.
            if (status == 429) return new ApiException("Juda koʻp soʻrov — bir daqiqa kutib, qayta urinib koʻring.", status);

            string detail = err != null && err.ContainsKey("error") ? Convert.ToString(err["error"]) : "";
            // Otherwise a non-blank server "error" wins. For example, a 500 with {"error":"x"}
            // gives "x" with Status 500, while a 502 with an empty body gives the server-error
            // text containing 502.
            if (detail.Trim().Length > 0) return new ApiException(detail, status);   // serverning aniq sababi

            if (status == 413) return new ApiException("Matn juda uzun — qisqartirib, qayta urinib koʻring.", status);
            if (status >= 500) return new ApiException("Server xatosi (" + status + "). Keyinroq urinib koʻring.", status);
            return new ApiException("Soʻrov bajarilmadi (" + status + ").", status);
        }

        static Dictionary<string, object> TryParse(string text)
        {
            // TryParse returns null for an empty string, for invalid JSON, or for a top level that
            // is not an object, such as an array.
            if (string.IsNullOrEmpty(text)) return null;
            try { return NewJson().DeserializeObject(text) as Dictionary<string, object>; }
            catch { return null; }
        }

        /// Unicode kod nuqtalari soni (surrogat juftlik — 1). Server limiti shu bilan oʻlchanadi.
        public static int CodePoints(string s)
        {
            // The count starts from the UTF-16 length and subtracts one for each well-formed
            // surrogate pair, while lone surrogates still count as one. For example, "a😀" has
            // Length 3 and gives 2.
            int n = s.Length;
            for (int i = 0; i + 1 < s.Length; i++)
                if (char.IsHighSurrogate(s[i]) && char.IsLowSurrogate(s[i + 1])) { n--; i++; }
            return n;
        }

        public static List<Issue> ParseIssues(Dictionary<string, object> r)
        {
            List<Issue> res = new List<Issue>();
            // A missing "issues" key yields an empty list, and entries that are not objects are
            // skipped.
            foreach (object o in AsList(r, "issues"))
            {
                Dictionary<string, object> x = o as Dictionary<string, object>;
                if (x == null) continue;
                Issue it = new Issue
                {
                    Id = Str(x, "id"), Cat = Str(x, "cat"), Rule = Str(x, "rule"), Text = Str(x, "text"),
                    Message = Str(x, "message"), Hint = Str(x, "hint"), Sev = Str(x, "sev"),
                    Start = Int(x, "start", 0), End = Int(x, "end", 0), Sure = Bool(x, "sure")
                };
                // Reversed spans and negative starts are dropped. The span is not checked against
                // any text length.
                if (it.Start < 0 || it.End < it.Start) continue;
                // Replacement entries that are not strings are silently dropped.
                foreach (object v in AsList(x, "replacements")) if (v is string) it.Repl.Add((string)v);
                res.Add(it);
            }
            return res;
        }

        public static IEnumerable AsList(Dictionary<string, object> d, string key)
        {
            object o;
            // Strings are excluded because a string is itself an IEnumerable of chars. Missing
            // values become an empty array so callers can foreach over the result directly.
            return d != null && d.TryGetValue(key, out o) && o is IEnumerable && !(o is string) ? (IEnumerable)o : new object[0];
        }
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object o;
            return d != null && d.TryGetValue(key, out o) ? o as Dictionary<string, object> : null;
        }
        public static string Str(Dictionary<string, object> d, string key)
        {
            object o;
            // Str returns "" for a missing or null value, never null.
            return d != null && d.TryGetValue(key, out o) && o != null ? Convert.ToString(o) : "";
        }
        public static int Int(Dictionary<string, object> d, string key, int def = 0)
        {
            object o;
            if (d == null || !d.TryGetValue(key, out o) || o == null) return def;
            // Values that cannot be converted, or that fall out of the int range, return def
            // instead of throwing.
            try { return Convert.ToInt32(o); } catch { return def; }
        }
        public static bool Bool(Dictionary<string, object> d, string key)
        {
            object o;
            // Bool accepts only a real boolean, so "true" or 1 counts as false.
            return d != null && d.TryGetValue(key, out o) && o is bool && (bool)o;
        }
        public static IEnumerable<Dictionary<string, object>> Dicts(Dictionary<string, object> d, string key)
        {
            // Dicts yields lazily and passes through only the entries that are objects.
            foreach (object o in AsList(d, key))
            {
                Dictionary<string, object> x = o as Dictionary<string, object>;
                if (x != null) yield return x;
            }
        }
    }
}
