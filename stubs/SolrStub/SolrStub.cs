// Stand-in for Apache Solr: it serves only the calls that src/RSearch.cs makes (update and select on any core)
// and keeps its documents in memory. It has no data of its own: all it answers comes from what was posted to it.
namespace SolrStub
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;

    public class SolrServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, List<Dictionary<string, string>>> cores = new Dictionary<string, List<Dictionary<string, string>>>();
        private readonly string authorization;
        private Thread worker;

        public SolrServer(int port, string user, string password)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/solr/");
            if (user != null)
                authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        public void Start()
        {
            listener.Start();
            worker = new Thread(Serve) { IsBackground = true };
            worker.Start();
        }

        public void Stop()
        {
            listener.Close();
            worker.Join();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                int status = 200;
                string body, type = "application/xml; charset=UTF-8";
                try
                {
                    body = Handle(context.Request, ref type);
                }
                catch (Exception exRequest)
                {
                    status = exRequest is HttpException ? ((HttpException)exRequest).Status : 400;
                    body = exRequest.Message;
                    type = "text/plain; charset=UTF-8";
                }
                byte[] bytes = new UTF8Encoding(false).GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Handle(HttpListenerRequest request, ref string type)
        {
            if (authorization != null && request.Headers["Authorization"] != authorization)
                throw new HttpException(401, "Authentication required");

            string[] parts = request.RawUrl.Split(new[] { '?' }, 2);
            string[] path = parts[0].Trim('/').Split('/');
            if (path.Length != 3 || path[0] != "solr" || (path[2] != "select" && path[2] != "update"))
                throw new HttpException(404, "Not found: " + parts[0]);
            List<KeyValuePair<string, string>> args = ParseArgs(parts.Length > 1 ? parts[1] : string.Empty);

            lock (cores)
            {
                List<Dictionary<string, string>> docs;
                // A core that was never posted to is created empty on first use, so a select on
                // any core name answers with no documents; Solr answers 404 for a core it does not
                // have.
                if (!cores.TryGetValue(path[1], out docs))
                    cores[path[1]] = docs = new List<Dictionary<string, string>>();
                if (path[2] == "update")
                {
                    string content = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    Update(docs, content);
                    return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<response>" + Header() + "</response>";
                }
                string format = Arg(args, "wt") ?? "xml";
                if (format == "json")
                    type = "application/json; charset=UTF-8";
                return Select(docs, args, format);
            }
        }

        private static void Update(List<Dictionary<string, string>> docs, string content)
        {
            XmlDocument update = new XmlDocument();
            update.XmlResolver = null;
            update.LoadXml(content);
            foreach (XmlNode doc in update.SelectNodes("/add/doc"))
            {
                Dictionary<string, string> fields = new Dictionary<string, string>();
                foreach (XmlElement field in doc.SelectNodes("field"))
                    fields[field.GetAttribute("name")] = field.InnerText;
                string id;
                if (fields.TryGetValue("id", out id))
                    docs.RemoveAll(d => d.ContainsKey("id") && d["id"] == id);
                // The document is visible to the very next select; Solr, as shipped, shows added
                // documents only after a commit.
                docs.Add(fields);
            }
            // Deletes are taken only as delete/query elements; a delete/id element, which Solr
            // accepts, is silently ignored here.
            foreach (XmlNode query in update.SelectNodes("/delete/query"))
                docs.RemoveAll(new Predicate<Dictionary<string, string>>(Parse(query.InnerText)));
        }

        private static string Select(List<Dictionary<string, string>> docs, List<KeyValuePair<string, string>> args, string format)
        {
            IEnumerable<Dictionary<string, string>> found = docs.Where(Parse(Arg(args, "q") ?? "*:*"));
            foreach (KeyValuePair<string, string> arg in args.Where(a => a.Key == "fq"))
                found = found.Where(Parse(arg.Value));

            List<KeyValuePair<Func<Dictionary<string, string>, bool>, double>> boosts = new List<KeyValuePair<Func<Dictionary<string, string>, bool>, double>>();
            foreach (KeyValuePair<string, string> arg in args.Where(a => a.Key == "bq"))
            {
                Match boost = Regex.Match(arg.Value, @"^(.*)\^(\d+(?:\.\d+)?)$", RegexOptions.Singleline);
                if (!boost.Success)
                    throw new HttpException(400, "bq without a boost: " + arg.Value);
                boosts.Add(new KeyValuePair<Func<Dictionary<string, string>, bool>, double>(Parse(boost.Groups[1].Value), double.Parse(boost.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)));
            }
            List<Dictionary<string, string>> matches = found.OrderByDescending(d => boosts.Where(b => b.Key(d)).Sum(b => b.Value)).ToList();

            int start = int.Parse(Arg(args, "start") ?? "0");
            int rows = int.Parse(Arg(args, "rows") ?? "10");
            List<Dictionary<string, string>> page = matches.Skip(start).Take(rows).ToList();

            StringBuilder sb = new StringBuilder();
            if (format == "json")
            {
                sb.Append("{\"responseHeader\":{\"status\":0},\"response\":{\"numFound\":" + matches.Count + ",\"start\":" + start + ",\"docs\":[");
                sb.Append(string.Join(",", page.Select(d => "{" + string.Join(",", d.Select(f => Json(f.Key) + ":" + Json(f.Value))) + "}")));
                return sb.Append("]}}").ToString();
            }
            if (format != "xml")
                throw new HttpException(400, "Unknown wt: " + format);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<response>" + Header());
            sb.Append("<result name=\"response\" numFound=\"" + matches.Count + "\" start=\"" + start + "\">");
            foreach (Dictionary<string, string> doc in page)
            {
                sb.Append("<doc>");
                foreach (KeyValuePair<string, string> field in doc)
                    sb.Append("<str name=\"" + Xml(field.Key) + "\">" + Xml(field.Value) + "</str>");
                sb.Append("</doc>");
            }
            return sb.Append("</result></response>").ToString();
        }

        private static string Header()
        {
            return "<lst name=\"responseHeader\"><int name=\"status\">0</int><int name=\"QTime\">0</int></lst>";
        }

        private static string Xml(string value)
        {
            return System.Security.SecurityElement.Escape(value);
        }

        private static string Json(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in value)
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ')
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        private static string Arg(List<KeyValuePair<string, string>> args, string name)
        {
            return args.Where(a => a.Key == name).Select(a => a.Value).FirstOrDefault();
        }

        private static List<KeyValuePair<string, string>> ParseArgs(string query)
        {
            List<KeyValuePair<string, string>> args = new List<KeyValuePair<string, string>>();
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                args.Add(new KeyValuePair<string, string>(Decode(kv[0]), kv.Length > 1 ? Decode(kv[1]) : string.Empty));
            }
            return args;
        }

        private static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        // Query syntax as far as RSearch and its search definitions use it: *:*, field:value, field:"a phrase",
        // field:*, bare terms, backslash escapes, parentheses, AND and OR (OR between clauses joined by neither).
        private static Func<Dictionary<string, string>, bool> Parse(string query)
        {
            QueryParser parser = new QueryParser(query);
            Func<Dictionary<string, string>, bool> match = parser.ParseOr();
            if (!parser.AtEnd)
                throw new HttpException(400, "Cannot parse '" + query + "'");
            return match;
        }

        private class QueryParser
        {
            private readonly string text;
            private int pos;

            public QueryParser(string text)
            {
                this.text = text;
            }

            public bool AtEnd
            {
                get { SkipSpace(); return pos >= text.Length; }
            }

            public Func<Dictionary<string, string>, bool> ParseOr()
            {
                Func<Dictionary<string, string>, bool> left = ParseAnd();
                while (!AtEnd && text[pos] != ')')
                {
                    Keyword("OR");
                    Func<Dictionary<string, string>, bool> l = left, r = ParseAnd();
                    left = d => l(d) || r(d);
                }
                return left;
            }

            private Func<Dictionary<string, string>, bool> ParseAnd()
            {
                Func<Dictionary<string, string>, bool> left = ParsePrimary();
                while (Keyword("AND"))
                {
                    Func<Dictionary<string, string>, bool> l = left, r = ParsePrimary();
                    left = d => l(d) && r(d);
                }
                return left;
            }

            private Func<Dictionary<string, string>, bool> ParsePrimary()
            {
                if (AtEnd)
                    throw Error();
                if (text[pos] == '(')
                {
                    pos++;
                    Func<Dictionary<string, string>, bool> inner = ParseOr();
                    if (AtEnd || text[pos] != ')')
                        throw Error();
                    pos++;
                    return inner;
                }
                bool star;
                string term = Word(out star);
                if (pos < text.Length && text[pos] == ':')
                {
                    pos++;
                    string field = term;
                    if (pos < text.Length && text[pos] == '"')
                    {
                        string phrase = Phrase();
                        return d => d.ContainsKey(field) && d[field] == phrase;
                    }
                    bool anyField = star;
                    string value = Word(out star);
                    if (star)
                        return d => anyField || d.ContainsKey(field);
                    return d => d.ContainsKey(field) && d[field] == value;
                }
                return d => d.Values.Any(v => v.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Any(w => string.Equals(w, term, StringComparison.OrdinalIgnoreCase)));
            }

            private bool Keyword(string word)
            {
                SkipSpace();
                int end = pos + word.Length;
                if (string.CompareOrdinal(text, pos, word, 0, word.Length) != 0 || (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] != '('))
                    return false;
                pos = end;
                return true;
            }

            private string Word(out bool star)
            {
                StringBuilder sb = new StringBuilder();
                int begin = pos;
                while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && "():\"".IndexOf(text[pos]) < 0)
                {
                    if (text[pos] == '\\' && pos + 1 < text.Length)
                        pos++;
                    sb.Append(text[pos++]);
                }
                if (sb.Length == 0)
                    throw Error();
                // Only a lone * counts as a wildcard; a value such as abc* is compared literally
                // here, while Solr reads it as a prefix query.
                star = text.Substring(begin, pos - begin) == "*";
                return sb.ToString();
            }

            private string Phrase()
            {
                StringBuilder sb = new StringBuilder();
                for (pos++; pos < text.Length && text[pos] != '"'; pos++)
                {
                    if (text[pos] == '\\' && pos + 1 < text.Length)
                        pos++;
                    sb.Append(text[pos]);
                }
                if (pos++ >= text.Length)
                    throw Error();
                return sb.ToString();
            }

            private void SkipSpace()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                    pos++;
            }

            private HttpException Error()
            {
                return new HttpException(400, "Cannot parse '" + text + "' at " + pos);
            }
        }

        private class HttpException : Exception
        {
            public readonly int Status;

            public HttpException(int status, string message) : base(message)
            {
                Status = status;
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8983;
            SolrServer server = new SolrServer(port, args.Length > 2 ? args[1] : null, args.Length > 2 ? args[2] : null);
            server.Start();
            Console.WriteLine("Solr stand-in listening on http://127.0.0.1:" + port + "/solr/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
