// Stand-in of the loyalty service (HTTP), not the real service: it answers from its own data
// (staff logins, guests with phone, card number, QR key, bonus balance and max percent) and keeps
// the transactions and delivery reports it is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class LoyaltyServer : HttpStandIn
    {
        private readonly JArray _staff;
        private readonly JArray _guests;
        private readonly Dictionary<string, JObject> _accessTokens = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _refreshTokens = new Dictionary<string, JObject>();

        public LoyaltyServer(int port, JObject data) : base(port)
        {
            _staff = (JArray)data["staff"];
            _guests = (JArray)data["guests"];
        }

        public List<JObject> Transactions { get; } = new List<JObject>();
        public List<JObject> DeliveryReports { get; } = new List<JObject>();

        public decimal Balance(string clientId) => (decimal)Guest("client_id", clientId)["bonus"];

        protected override (int status, string body) Handle(string method, Uri url, string authorization, string body)
        {
            var path = url.AbsolutePath.TrimEnd('/');
            lock (this)
            {
                if (method == "POST" && path == "/auth/login/stuff")
                {
                    var login = JObject.Parse(body);
                    var staff = _staff.FirstOrDefault(s => (string)s["login"] == (string)login["login"] && (string)s["password"] == (string)login["password"]);
                    return staff == null ? (401, "{\"message\":\"wrong login or password\"}") : Tokens((JObject)staff);
                }
                if (method == "POST" && path == "/auth/refresh")
                {
                    var refresh = (string)JObject.Parse(body)["refreshToken"] ?? "";
                    if (!_refreshTokens.TryGetValue(refresh, out var staff)) return (401, "{\"message\":\"unknown refresh token\"}");
                    _refreshTokens.Remove(refresh);
                    return Tokens(staff);
                }
                if (authorization == null || !authorization.StartsWith("Bearer ") || !_accessTokens.ContainsKey(authorization.Substring(7)))
                    return (401, "{\"message\":\"unauthorized\"}");

                if (method == "GET" && path == "/api/v1/clients/single")
                {
                    var value = Uri.UnescapeDataString(url.Query.Substring(url.Query.IndexOf('=') + 1));
                    return Client(Guest("phone", value) ?? Guest("card", value));
                }
                if (method == "POST" && path == "/api/v1/transactions/processScan")
                    return Client(Guest("qr_key", (string)JObject.Parse(body)["key"]));
                if (method == "POST" && path == "/api/v1/transactions")
                {
                    var transaction = JObject.Parse(body);
                    var guest = Guest("client_id", (string)transaction["client_id"]);
                    if (guest == null) return (404, "{\"message\":\"client not found\"}");
                    guest["bonus"] = (decimal)guest["bonus"] - (decimal)transaction["payed_bonus"];
                    Transactions.Add(transaction);
                    return (200, "{\"message\":\"ok\"}");
                }
                if (method == "POST" && path == "/api/v1/JoinLeader/deliveryPay")
                {
                    DeliveryReports.Add(JObject.Parse(body));
                    return (200, "{\"message\":\"ok\"}");
                }
                return (404, "{\"message\":\"not found\"}");
            }
        }

        private JObject Guest(string field, string value) =>
            value == null ? null : (JObject)_guests.FirstOrDefault(g => (string)g[field] == value);

        private static (int, string) Client(JObject guest) =>
            guest == null ? (404, "{\"message\":\"client not found\"}") : (200, new JObject
            {
                ["message"] = "ok",
                ["data"] = new JObject
                {
                    ["client_id"] = guest["client_id"], ["bonus"] = guest["bonus"], ["max_percent"] = guest["max_percent"],
                    ["first_name"] = guest["first_name"], ["last_name"] = guest["last_name"],
                },
            }.ToString());

        private (int, string) Tokens(JObject staff)
        {
            var access = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            _accessTokens[access] = staff;
            _refreshTokens[refresh] = staff;
            return (200, new JObject
            {
                ["data"] = new JObject
                {
                    ["access_token"] = access, ["refresh_token"] = refresh,
                    ["company_id"] = staff["company_id"], ["stuff_id"] = staff["stuff_id"],
                },
            }.ToString());
        }
    }
}
