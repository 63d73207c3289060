using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using LormeDor.Plugins.Front.JoinLeader;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.InMemory;
using StandIns;
using Xunit;

// The plug-in keeps its state in statics, as in the front: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JoinLeader.Tests
{
    /// <summary>
    /// One data folder and the three outside servers' stand-ins for the whole run; a new in-memory
    /// front for each test.
    /// </summary>
    internal static class TestHost
    {
        public static readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "joinleader-tests-" + Process.GetCurrentProcess().Id);
        public static readonly JObject Data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.json")));
        public static readonly LoyaltyServer Loyalty = new LoyaltyServer(FreePort(), (JObject)Data["loyalty"]);
        public static readonly RemoteServer Remote = new RemoteServer(FreePort(), (string)Data["remote"]["key"]);
        public static readonly BackOfficeServer BackOffice = new BackOfficeServer(FreePort(), (JObject)Data["backOffice"]);
        public static readonly Guid BorschtId = (Guid)Data["backOffice"]["products"][0]["id"];
        public static readonly Guid LemonadeId = (Guid)Data["backOffice"]["products"][1]["id"];

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A front with cash, card and bonus payment types, two products sold at two cash
        /// registers, a waiter, a hall with tables 1 and 2, and a service charge; the settings
        /// point at the stand-ins; the data folder holds only TRNData.json.
        /// </summary>
        public static InMemoryFront NewFront()
        {
            if (Directory.Exists(DataDirectory)) Directory.Delete(DataDirectory, true);
            Directory.CreateDirectory(DataDirectory);
            foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(DataDirectory) + "\\*")) File.Delete(file);
            var front = new InMemoryFront(DataDirectory).Install();
            front.PaymentTypes.Add(new PaymentType { Name = "Cash", Kind = PaymentTypeKind.Cash });
            front.PaymentTypes.Add(new PaymentType { Name = "Card", Kind = PaymentTypeKind.Card });
            front.PaymentTypes.Add(new PaymentType { Name = "JoinLeader bonuses", Kind = PaymentTypeKind.External, PaymentSystemKey = PaymentProcessor.SystemKey });
            front.Products.Add(new Product { Id = BorschtId, Name = "Borscht", Price = 600 });
            front.Products.Add(new Product { Id = LemonadeId, Name = "Lemonade", Price = 400, CashRegister = "Bar" });
            front.Users.Add(new User { Name = "Waiter", Code = "7" });
            var hall = new RestaurantSection { Name = "Hall" };
            hall.TableList.Add(new Table { Number = 1 });
            hall.TableList.Add(new Table { Number = 2 });
            front.Sections.Add(hall);
            front.DiscountTypes.Add(new DiscountType { Name = "Service charge" });

            var settings = AppSettings.Default;
            settings.Url = Remote.Url;
            settings.Key = Remote.Key;
            settings.UrlForRequest = Loyalty.Url;
            settings.QrUrl = "http://127.0.0.1/qr";
            settings.CompanyBranchId = "branch-1";
            settings.EnebleWS = settings.EneblePrintQrBill = settings.EnablePrintQrCash = settings.EnablePrintPaymentsBill = false;
            settings.EnebleDeliveryPay = settings.EnableDeliveryCheckin = settings.IsUsedRounding = false;
            settings.TimeWebSoketSecond = 1;
            settings.DefaultPaymentTypeId = Guid.Empty;
            WriteTrnData("resto");

            // As after a restart of the plug-in: the tokens are read from authData.json again.
            foreach (var field in new[] { "_accessToken", "_refreshToken" })
                typeof(HttpClientJoinLeader).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Loyalty.Transactions.Clear();
            Loyalty.DeliveryReports.Clear();
            lock (Remote.Received) Remote.Received.Clear();
            return front;
        }

        /// <summary>The log so far; the websocket client's timers write to it from their own threads.</summary>
        public static string[] Log(this InMemoryFront front)
        {
            lock (front.LogLines) return front.LogLines.ToArray();
        }

        public static PaymentType Cash(this InMemoryFront front) => front.PaymentTypes[0];
        public static PaymentType Card(this InMemoryFront front) => front.PaymentTypes[1];
        public static PaymentType Bonus(this InMemoryFront front) => front.PaymentTypes[2];

        public static void WriteTrnData(string password, string url = null) =>
            File.WriteAllText(Path.Combine(DataDirectory, "TRNData.json"), JsonConvert.SerializeObject(new { login = "admin", password, URL = url ?? BackOffice.Url }));

        /// <summary>The staff sign-in as the login window makes it: the reply's data goes to authData.json.</summary>
        public static void SignIn()
        {
            var response = HttpClientJoinLeader.SendRequest("POST", "/auth/login/stuff", new { login = "cashier", password = "secret" }, "Auth");
            File.WriteAllText(Path.Combine(DataDirectory, "authData.json"), JObject.Parse(response.Content.ReadAsStringAsync().Result)["data"].ToString());
        }

        /// <summary>An order with one line of each given product, on the given table.</summary>
        public static Order NewOrder(this InMemoryFront front, int tableNumber, params Guid[] productIds)
        {
            var order = new Order { Number = front.Orders.Count + 1, Waiter = front.Users[0] };
            order.TableList.Add(front.Sections[0].TableList.Single(t => t.Number == tableNumber));
            front.Orders.Add(order);
            foreach (var id in productIds)
            {
                var product = front.Products.Single(p => p.Id == id);
                order.ItemList.Add(new OrderProductItem { Product = product, Amount = 1, Price = product.Price });
            }
            return order;
        }

        public static PaymentItem Pay(this Order order, PaymentType type, decimal sum)
        {
            var item = new PaymentItem { Type = type, Sum = sum };
            order.PaymentList.Add(item);
            return item;
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
