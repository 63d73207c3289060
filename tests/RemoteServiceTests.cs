using System;
using System.Linq;
using LormeDor.Plugins.Front.JoinLeader;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.InMemory;
using Xunit;

namespace JoinLeader.Tests
{
    public class RemoteServiceTests
    {
        private static readonly StandIns.RemoteServer Remote = TestHost.Remote;

        /// <summary>Starts the plug-in with the websocket on and waits for its link (a ping through it).</summary>
        private static JoinLeaderPlugin StartWithLink(InMemoryFront front)
        {
            // NewFront resets EnebleWS to false, so it has to be switched on before the
            // constructor runs.
            AppSettings.Default.EnebleWS = true;
            var plugin = new JoinLeaderPlugin();
            lock (Remote.Received) Remote.Received.Clear();
            // A non-null match is the proof that the link is up; the callers rely on this before
            // they call through Remote.
            Assert.NotNull(Remote.WaitFor(m => (string)m["method"] == "Ping"));
            return plugin;
        }

        private static JToken Result(string method, object parameters)
        {
            // The reply follows the JSON-RPC shape. Result fails the test on a missing reply or on
            // any error member and returns only the result member.
            var reply = Remote.Call(method, parameters);
            Assert.NotNull(reply);
            Assert.Null(reply["error"]);
            return reply["result"];
        }

        [Fact]
        public void LinkConnectsWithKeyPingsAndComesBackAfterRestartButton()
        {
            var front = TestHost.NewFront();
            using (StartWithLink(front))
            {
                Assert.Equal(1, Remote.Connections);
                Assert.Equal("testConnection", (string)Remote.WaitFor(m => (string)m["method"] == "Ping")["params"]["message"]);

                // The restart button must reconnect. The second "Connection successed" log line, a
                // fresh Ping after clearing, and a count still at 1 show that the old link was
                // replaced and not kept alongside the new one.
                front.PressPluginMenuButton(Resources.RestartWebSocketClient);
                Assert.Equal(2, front.Log().Count(l => l == "INFO Connection successed"));
                lock (Remote.Received) Remote.Received.Clear();
                Assert.NotNull(Remote.WaitFor(m => (string)m["method"] == "Ping"));
                Assert.Equal(1, Remote.Connections);
            }

            // Once the plug-in is stopped, its timers no longer bring the link back.
            Assert.True(TestHost.WaitUntil(() => Remote.Connections == 0));
            // NewFront sets TimeWebSoketSecond to 1, so 2.5 s covers more than two timer ticks in
            // which a reconnect would show up.
            System.Threading.Thread.Sleep(2500);
            Assert.Equal(0, Remote.Connections);
        }

        [Fact]
        public void AnswersReferenceReadsOfTheFront()
        {
            var front = TestHost.NewFront();
            // This is set before the plug-in starts, so GetTerminalStatus below must report true.
            front.CafeSessionOpen = true;
            using (StartWithLink(front))
            {
                Assert.Equal("Service charge", (string)Result("GetDiscountTypes", new { }).Single()["name"]);
                var status = Result("GetTerminalStatus", new { });
                Assert.True((bool)status["IsCafeSessionOpen"]);
                Assert.True((bool)status["IsMain"]);
                // The names come back in the order NewFront adds the payment types.
                Assert.Equal(new[] { "Cash", "Card", "JoinLeader bonuses" }, Result("GetPayments", new { }).Select(p => (string)p["name"]));
                Assert.Equal("Waiter", (string)Result("GetUsers", new { }).Single()["name"]);
                Assert.True((bool)Result("Ping", new { message = "testConnection" }));
                // A Ping with any other message still answers without error, but with false.
                Assert.False((bool)Result("Ping", new { message = "hello" }));
                // Result cannot be used here because it asserts there is no error. -32601 is the
                // JSON-RPC "method not found" code.
                Assert.Equal(-32601, (int)Remote.Call("NoSuchMethod", new { })["error"]["code"]);
            }
        }

        [Fact]
        public void AnswersHallsTablesProductsActiveTablesAndQr()
        {
            var front = TestHost.NewFront();
            AppSettings.Default.EneblePrintQrBill = true; // writes the cheque content that the QR block is made of
            using (StartWithLink(front))
            {
                var hall = front.Sections[0];
                Assert.Equal(hall.Id.ToString(), (string)Result("GetHalls", new { }).Single()["guid"]);
                var tables = Result("GetTables", new { });
                Assert.Equal(new[] { "1", "2" }, tables.Select(t => (string)t["name"]));
                Assert.All(tables, t => Assert.Equal(hall.Id.ToString(), (string)t["hallGuid"]));
                var products = Result("GetAllProducts", new { });
                Assert.Equal("Lemonade", (string)products[1]["name"]);
                Assert.Equal("Menu", (string)products[1]["category"]);

                front.NewOrder(2, TestHost.LemonadeId);
                // Only table 2 has an order, so GetActiveTables lists that table alone.
                Assert.Equal("2", (string)Result("GetActiveTables", new { }).Single()["table"]);

                var tableId = hall.TableList[0].Id;
                var qr = Result("GetQr", new { tableId, organizationId = "org-1" }).ToString();
                // The QR text is built from QrUrl as set by NewFront, then the organizationId,
                // then the table id.
                Assert.Contains($"http://127.0.0.1/qr/org-1/{tableId}", qr);
            }
        }

        [Fact]
        public void AnswersOrdersByOrderAndByTableWithTheirKitchens()
        {
            var front = TestHost.NewFront();
            using (StartWithLink(front))
            {
                var order = front.NewOrder(1, TestHost.BorschtId, TestHost.LemonadeId);
                order.Pay(front.Cash(), 100);
                // The compound item is added after the two product lines, which is why it is at
                // index 2 and has a Borscht primary component.
                order.CompoundItemList.Add(new OrderCompoundItem { Product = front.Products[0], Amount = 1, Price = 600 });

                // tableOrOrder takes either an order id or a table id; here it is an order id, so
                // exactly one order is returned.
                var byOrder = Result("GetOrders", new { tableOrOrder = order.Id.ToString() })["orders"].Single();
                // The expected 1000 matches the two product lines, 600 + 400.
                Assert.Equal(1000m, (decimal)byOrder["resultSum"]);
                Assert.Equal("Waiter", (string)byOrder["waiter"]["name"]);
                // Lemonade is sold at the Bar register and Borscht is not, which gives the
                // Kitchen, Bar, Kitchen pattern.
                Assert.Equal(new[] { "Kitchen", "Bar", "Kitchen" }, byOrder["items"].Select(i => (string)i["kitchen"]["name"]));
                Assert.Equal("Borscht", (string)byOrder["items"][2]["primaryComponent"]["product"]["name"]);
                Assert.Equal(100m, (decimal)byOrder["payments"].Single()["sum"]);

                var second = front.NewOrder(1, TestHost.LemonadeId);
                var byTable = Result("GetOrders", new { tableOrOrder = front.Sections[0].TableList[0].Id.ToString() })["orders"];
                // Both orders on table 1 come back in the order they were created.
                Assert.Equal(new[] { order.Id, second.Id }, byTable.Select(o => (Guid)o["id"]));
                // For a table with no orders the whole result is empty, not just an empty orders
                // member.
                Assert.Empty(Result("GetOrders", new { tableOrOrder = front.Sections[0].TableList[1].Id.ToString() }));
            }
        }

        [Fact]
        public void PaysByOrderPuttingTheGapOnTheLargestPaymentAndByTableWithSurcharge()
        {
            var front = TestHost.NewFront();
            using (StartWithLink(front))
            {
                var order = front.NewOrder(1, TestHost.BorschtId);
                order.Pay(front.Card(), 600);
                var payments = new[] { new { paymentTypeId = front.Cash().Id, sum = 400m }, new { paymentTypeId = front.Card().Id, sum = 199.5m } };

                Assert.True((bool)Result("PayOrder", new { tableOrOrder = order.Id, payments })["res"]);

                Assert.Equal(OrderStatus.Closed, order.Status);
                // Sent payments are 400 + 199.5 = 599.5 against a 600 order. The 0.5 gap goes to
                // the larger payment, giving 400.5. The earlier 600 card payment is gone, so the
                // sent list replaces the order's payments.
                Assert.Equal(new[] { 400.5m, 199.5m }, order.PaymentList.Select(p => p.Sum));
                Assert.Contains($"Notification: {Resources.Table} №1 {Resources.TablePayed}.", front.Messages);

                var onTable = front.NewOrder(2, TestHost.LemonadeId);
                // The bill is printed first, so the table's order is paid from the bill state.
                front.PrintBill(onTable.Id);
                var surcharges = new[] { new { surchargesTypeId = front.DiscountTypes[0].Id, sum = 40m } };
                var withSurcharge = new[] { new { paymentTypeId = front.Cash().Id, sum = 440m } };

                Assert.True((bool)Result("PayOrder", new { tableOrOrder = front.Sections[0].TableList[1].Id, payments = withSurcharge, surcharges })["res"]);
                Assert.Equal(OrderStatus.Closed, onTable.Status);
                // 400 of Lemonade plus the 40 service-charge surcharge gives 440, matching the
                // single cash payment.
                Assert.Equal(440m, onTable.ResultSum);

                // A closed order counts as paid; an unknown id does not.
                Assert.True((bool)Result("PayOrder", new { tableOrOrder = order.Id, payments })["res"]);
                // A random id matches no order and no table, so the result is false rather than an
                // error.
                Assert.False((bool)Result("PayOrder", new { tableOrOrder = Guid.NewGuid(), payments })["res"]);

                // An order without a table is paid too.
                var noTable = front.NewOrder(1, TestHost.LemonadeId);
                // Clearing TableList leaves the order reachable only through its own id.
                noTable.TableList.Clear();
                Assert.True((bool)Result("PayOrder", new { tableOrOrder = noTable.Id, payments = new[] { new { paymentTypeId = front.Cash().Id, sum = 400m } } })["res"]);
                Assert.Equal(OrderStatus.Closed, noTable.Status);

                // A table counts as paid only when each of its orders is: 400 pays the second order, not the first.
                var first = front.NewOrder(2, TestHost.BorschtId);
                front.NewOrder(2, TestHost.LemonadeId);
                Assert.False((bool)Result("PayOrder", new { tableOrOrder = front.Sections[0].TableList[1].Id, payments = new[] { new { paymentTypeId = front.Cash().Id, sum = 400m } } })["res"]);
                Assert.NotEqual(OrderStatus.Closed, first.Status);
            }
        }

        [Fact]
        public void SplitsAnOrderBetweenCashRegistersAndPaysEachPartItsShare()
        {
            var front = TestHost.NewFront();
            // With rounding on, each part's payment shares come out as whole numbers.
            AppSettings.Default.IsUsedRounding = true;
            using (StartWithLink(front))
            {
                var order = front.NewOrder(1, TestHost.BorschtId, TestHost.LemonadeId);
                var payments = new[] { new { paymentTypeId = front.Cash().Id, sum = 333m }, new { paymentTypeId = front.Card().Id, sum = 667m } };

                Assert.True((bool)Result("PayOrder", new { tableOrOrder = order.Id, payments })["res"]);

                // The parts are every order besides the original. The original itself is not among
                // them, and its id ends up in SplittedOrders.
                var parts = front.Orders.Where(o => o.Id != order.Id).ToList();
                Assert.Equal(2, parts.Count);
                Assert.All(parts, p => Assert.Equal(OrderStatus.Closed, p.Status));
                Assert.Equal(new[] { 200m, 400m }, parts[0].PaymentList.Select(p => p.Sum));
                // Each payment is shared in proportion to the parts, 600 and 400 out of 1000. Cash
                // 333 gives 199.8 and 133.2, rounded to 200 and 133. Card 667 gives 400.2 and
                // 266.8, rounded to 400 and 267.
                Assert.Equal(new[] { 133m, 267m }, parts[1].PaymentList.Select(p => p.Sum));
                Assert.True(JoinLeaderPlugin.SplittedOrders.Contains(order.Id));

                // A split the cashier made earlier is paid through its original's id.
                var earlier = front.NewOrder(2, TestHost.BorschtId, TestHost.LemonadeId);
                // This is the cashier's own split, made outside the plug-in. PayOrder still finds
                // the parts through the original id, but SplittedOrders does not gain that id.
                var earlierParts = front.SplitOrderBetweenCashRegisters(null, earlier);
                Assert.True((bool)Result("PayOrder", new { tableOrOrder = earlier.Id, payments })["res"]);
                Assert.All(earlierParts, p => Assert.Equal(OrderStatus.Closed, p.Status));
                Assert.False(JoinLeaderPlugin.SplittedOrders.Contains(earlier.Id));
            }
        }

        [Fact]
        public void CafeSessionOpeningAndClosingSendTerminalStatus()
        {
            var front = TestHost.NewFront();
            using (StartWithLink(front))
            {
                // Emptying the static first means the count of 2 below can only come from the
                // session opening refilling it.
                JoinLeaderPlugin.CookingPlaceTypes.Clear();
                front.OpenCafeSession();
                var opened = Remote.WaitFor(m => (string)m["method"] == "GetTerminalStatus");
                Assert.True((bool)opened["params"]["IsCafeSessionOpen"]);
                Assert.True((bool)opened["params"]["IsMain"]);
                Assert.Equal(2, JoinLeaderPlugin.CookingPlaceTypes.Items.Count());

                // The status pushed at opening is still in Received, so it must be cleared before
                // waiting for the closing one.
                lock (Remote.Received) Remote.Received.Clear();
                // IsMainTerminal is changed before closing so that the pushed status must carry
                // IsMain false as well as the closed session.
                front.IsMainTerminal = false;
                front.CloseCafeSession();
                var closed = Remote.WaitFor(m => (string)m["method"] == "GetTerminalStatus");
                Assert.False((bool)closed["params"]["IsCafeSessionOpen"]);
                Assert.False((bool)closed["params"]["IsMain"]);
            }
        }

        [Fact]
        public void SetInfoPushesTablesAndHallsThroughTheLinkAndLogsTheRest()
        {
            var front = TestHost.NewFront();
            using (StartWithLink(front))
            {
                var order = front.NewOrder(1, TestHost.BorschtId);

                JoinLeaderPlugin.SetInfo((front, front));

                Assert.Equal(2, Remote.WaitFor(m => (string)m["method"] == "GetTables")["params"].Count());
                Assert.Equal("Hall", (string)Remote.WaitFor(m => (string)m["method"] == "GetHalls")["params"].Single()["name"]);
                foreach (var method in new[] { "GetUsers", "GetAllProducts", "GetActiveTables" })
                    Assert.Contains(front.Log(), l => l.Contains($"\"method\":\"{method}\""));
                // Exactly one logged line carries GetOrders, and it holds the open order's id.
                var orders = front.Log().Single(l => l.Contains("\"method\":\"GetOrders\""));
                Assert.Contains(order.Id.ToString(), orders);
            }
        }
    }
}
