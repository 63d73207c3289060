using System.IO;
using System.Linq;
using System.Xml.Linq;
using LormeDor.Plugins.Front.JoinLeader;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.InMemory;
using Xunit;

namespace JoinLeader.Tests
{
    public class ChequeAndDeliveryTests
    {
        private static string ChequeContentPath => Path.Combine(TestHost.DataDirectory, "ChequeContent.json");

        /// <summary>
        /// Turns on the QR code on the bill and on the cash cheque, and the payment lines on the
        /// bill. The first test expects all three to print.
        /// </summary>
        private static void EnablePrinting()
        {
            AppSettings.Default.EneblePrintQrBill = true;
            AppSettings.Default.EnablePrintQrCash = true;
            AppSettings.Default.EnablePrintPaymentsBill = true;
        }

        [Fact]
        public void BillGetsQrAfterFooterAndBonusSummaryBeforeItAndCashChequeGetsQr()
        {
            var front = TestHost.NewFront();
            EnablePrinting();
            using (new JoinLeaderPlugin())
            {
                // The plugin start is expected to leave ChequeContent.json in the data directory.
                // The next test overwrites that file before starting the plugin.
                Assert.True(File.Exists(ChequeContentPath));
                var order = front.NewOrder(1, TestHost.BorschtId);
                order.Pay(front.Bonus(), 150);
                order.Pay(front.Cash(), 300);
                var qr = $"http://127.0.0.1/qr/branch-1/{order.Id}";

                // The bill's after-footer is expected to open with an f2 line, to hold the QR text
                // built from the order id, and to end with a line break followed by the closing
                // text.
                var bill = front.PrintBillCheque(order.Id).Single();
                var afterFooter = bill.AfterFooter.Elements().ToList();
                Assert.Equal(qr, afterFooter.Single(e => e.Name == "qrcode").Value);
                Assert.Equal("f2", afterFooter.First().Name);
                Assert.Equal("Powered by JoinLeader.RU", afterFooter.Last().Value);
                Assert.Equal("\n", afterFooter[afterFooter.Count - 2].Value);
                // Only the order sum, the paid bonuses and the total are expected, in that order.
                // The lemonade order below has no bonus payment, and its before-footer is expected
                // to stay empty.
                var pairs = bill.BeforeFooter.Elements("pair").Select(p => ((string)p.Attribute("left"), (string)p.Attribute("right"))).ToList();
                Assert.Equal(new[] { (Resources.OrderSum, "600"), (Resources.PayedBonuses, "150"), (Resources.TotalSum, "150") }, pairs);

                Assert.Equal(qr, front.PrintCashCheque(order.Id).Single().AfterCheque.Element("qrcode").Value);

                var noBonus = front.NewOrder(2, TestHost.LemonadeId);
                Assert.Empty(front.PrintBillCheque(noBonus.Id).Single().BeforeFooter.Elements());
            }
        }

        [Fact]
        public void ChequeLinesKeepFontSizesZeroToTwoAndAnUnreadableFileIsReported()
        {
            var front = TestHost.NewFront();
            EnablePrinting();
            // Holds one line with font size 5 and one with size 0. Only the second is expected to
            // be kept, printed as an f0 element ahead of the QR code on the cash cheque.
            File.WriteAllText(ChequeContentPath, @"{""ChequeLinesBefore"":[{""Text"":""big"",""FontSize"":5},{""Text"":""small"",""FontSize"":0}],""ChequeLineAfter"":[]}");
            using (new JoinLeaderPlugin())
            {
                var order = front.NewOrder(1, TestHost.BorschtId);
                var lines = front.PrintCashCheque(order.Id).Single().AfterCheque.Elements().ToList();
                Assert.Equal(new XName[] { "f0", "qrcode" }, lines.Select(e => e.Name));
                Assert.Equal("small", lines[0].Value);
            }

            // The broken file is read by a second plugin start on the same front. The error is
            // expected as a message on the front, not as an exception.
            File.WriteAllText(ChequeContentPath, "{not json");
            using (new JoinLeaderPlugin())
                Assert.Contains("Error: Error DeserializeObject ChequeContent.json", front.Messages);
        }

        [Fact]
        public void DeliveryCheckInAddsOneBonusPaymentAndSendsTheWriteOffAtTheCheque()
        {
            var front = TestHost.NewFront();
            TestHost.SignIn();
            AppSettings.Default.EnableDeliveryCheckin = true;
            // The bonus type set here is the payment type the check-in is expected to add to the
            // delivery order.
            AppSettings.Default.DefaultPaymentTypeId = front.Bonus().Id;
            using (new JoinLeaderPlugin())
            {
                // A lookup that fails for want of the loyalty service leaves the handler for later orders.
                var loyaltyUrl = AppSettings.Default.UrlForRequest;
                AppSettings.Default.UrlForRequest = "http://127.0.0.1:1";
                front.ChangeDeliveryOrder(front.NewOrder(2, TestHost.LemonadeId));
                AppSettings.Default.UrlForRequest = loyaltyUrl;

                var order = front.NewOrder(1, TestHost.BorschtId);
                order.Phone = "79001234567";
                front.ChangeDeliveryOrder(order);
                Assert.Contains("Notification: " + Resources.ClientFinded, front.Messages);

                // Worked example: the borscht order is 600 and guest c-1 has a max percent of 30,
                // so at most 180 can be paid in bonus, or the balance if that is smaller.
                var bonus = System.Math.Min(600 * 0.3m, TestHost.Loyalty.Balance("c-1"));
                front.NavigateToPaymentScreen(order.Id);
                // Opening the payment screen a second time must not add a second bonus payment,
                // which Single checks.
                front.NavigateToPaymentScreen(order.Id);
                Assert.Equal(bonus, order.PaymentList.Single().Sum);

                order.Pay(front.Cash(), 600 - bonus);
                front.PayOrder(null, order);
                var writeOff = TestHost.Loyalty.Transactions.Single();
                Assert.Equal(bonus, (decimal)writeOff["payed_bonus"]);
                Assert.Equal(600 - bonus, (decimal)writeOff["sum_check"]);

                // A guest with no balance gets no bonus payment, and the cheque is an accrual.
                var noBalance = front.NewOrder(2, TestHost.LemonadeId);
                // This guest's lookup is expected to add no payment at all, so the 400 lemonade
                // paid in cash goes out with payed_bonus 0.
                noBalance.Phone = "79007654321";
                front.ChangeDeliveryOrder(noBalance);
                front.NavigateToPaymentScreen(noBalance.Id);
                Assert.Empty(noBalance.PaymentList);
                noBalance.Pay(front.Cash(), 400);
                front.PayOrder(null, noBalance);
                Assert.Equal(400m, (decimal)TestHost.Loyalty.Transactions[1]["sum_check"]);
                Assert.Equal(0m, (decimal)TestHost.Loyalty.Transactions[1]["payed_bonus"]);
            }
        }

        [Fact]
        public void DeliveryCheckInWithoutBonusPaymentTypeWarns()
        {
            var front = TestHost.NewFront();
            AppSettings.Default.EnableDeliveryCheckin = true;
            // With the check-in enabled but no DefaultPaymentTypeId set, the plugin start is
            // expected to warn.
            using (new JoinLeaderPlugin())
                Assert.Contains("Warning: DefaultPaymentTypeId not configurated", front.Messages);
        }

        [Fact]
        public void ClosedDeliveryIsReported()
        {
            var front = TestHost.NewFront();
            TestHost.SignIn();
            AppSettings.Default.EnebleDeliveryPay = true;
            using (new JoinLeaderPlugin())
            {
                var order = front.NewOrder(1, TestHost.BorschtId);
                order.Phone = "79001234567";
                order.OrderType = new OrderType { Name = "Courier", OrderServiceType = OrderServiceTypes.DELIVERY_BY_COURIER };
                // A delivered order that is not yet closed sends no report. Only after Status
                // becomes Closed does one report go out, carrying the key, the order id, the
                // phone, the delivery status and the order type name.
                order.DeliveryStatus = DeliveryStatus.Delivered;
                front.ChangeDeliveryOrder(order);
                Assert.Empty(TestHost.Loyalty.DeliveryReports);

                order.Status = OrderStatus.Closed;
                front.ChangeDeliveryOrder(order);
                var report = TestHost.Loyalty.DeliveryReports.Single();
                Assert.Equal("remote-key", (string)report["key"]);
                Assert.Equal(order.Id.ToString(), (string)report["order_id"]);
                Assert.Equal("79001234567", (string)report["phone"]);
                Assert.Equal("Delivered", (string)report["status"]);
                Assert.Equal("Courier", (string)report["order_type"]);
            }
        }
    }
}
