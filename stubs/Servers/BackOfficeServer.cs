// Stand-in of the back-office REST server, not the real server: it answers from its own data. A
// key, as plain text, only for the right login and the SHA-1 hex of the right password; products
// with their cooking place type; cooking place types; and the OLAP sales report over its sales
// rows. Requests with an unknown key get 401.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class BackOfficeServer : HttpStandIn
    {
        private readonly JObject _data;
        private readonly HashSet<string> _keys = new HashSet<string>();

        public BackOfficeServer(int port, JObject data) : base(port)
        {
            _data = data;
        }

        /// <summary>How long a logout takes to answer, in milliseconds.</summary>
        public int LogoutDelayMs { get; set; }

        /// <summary>Keys handed out and not yet logged out.</summary>
        public int OpenSessions { get { lock (_keys) return _keys.Count; } }

        protected override (int status, string body) Handle(string method, Uri url, string authorization, string body)
        {
            var query = url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2)).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().ElementAtOrDefault(1) ?? ""));
            var path = url.AbsolutePath;
            if (path == "/resto/api/logout") Thread.Sleep(LogoutDelayMs);
            lock (_keys)
            {
                if (path == "/resto/api/auth")
                {
                    if (query.TryGetValue("login", out var login) && login == (string)_data["login"] &&
                        query.TryGetValue("pass", out var pass) && pass == Sha1((string)_data["password"]))
                    {
                        var key = Guid.NewGuid().ToString();
                        _keys.Add(key);
                        return (200, key);
                    }
                    return (401, "Wrong login or password");
                }
                if (!query.TryGetValue("key", out var given) || !_keys.Contains(given))
                    return (401, "Unknown key");
                if (path == "/resto/api/logout")
                {
                    _keys.Remove(given);
                    return (200, "");
                }
            }
            if (method == "GET" && path == "/resto/api/v2/entities/products/list")
                return (200, _data["products"].ToString());
            if (method == "GET" && path == "/resto/api/v2/entities/list" && query.TryGetValue("rootType", out var rootType) && rootType == "CookingPlaceType")
                return (200, _data["cookingPlaceTypes"].ToString());
            if (method == "POST" && path == "/resto/api/v2/reports/olap")
                return (200, new JObject { ["data"] = Report(JObject.Parse(body)) }.ToString());
            return (404, "Not found");
        }

        /// <summary>The sales rows within the OpenDate.Typed range, grouped by the row fields with the aggregate fields summed.</summary>
        private JArray Report(JObject request)
        {
            var range = request["filters"]["OpenDate.Typed"];
            string from = (string)range["from"], to = (string)range["to"];
            var rows = _data["sales"].Where(r =>
            {
                var date = (string)r["OpenDate.Typed"];
                var low = string.CompareOrdinal(date, from);
                var high = string.CompareOrdinal(date, to);
                return (low > 0 || (low == 0 && (bool)range["includeLow"])) && (high < 0 || (high == 0 && (bool)range["includeHigh"]));
            });
            var groupBy = request["groupByRowFields"].Select(f => (string)f).ToList();
            var aggregates = request["aggregateFields"].Select(f => (string)f).ToList();
            var report = new JArray();
            foreach (var group in rows.GroupBy(r => string.Join("\u0001", groupBy.Select(f => (string)r[f]))))
            {
                var line = new JObject();
                foreach (var field in groupBy) line[field] = group.First()[field];
                foreach (var field in aggregates) line[field] = group.Sum(r => (decimal?)r[field] ?? 0);
                report.Add(line);
            }
            return report;
        }

        private static string Sha1(string text)
        {
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }
}
