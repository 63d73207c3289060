using System;
using System.IO;
using System.Linq;
using System.Net;
using LormeDor.Plugins.Front.JoinLeader;
using LormeDor.Plugins.Front.JoinLeader.DTOs;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient;
using LormeDor.Plugins.Front.JoinLeader.WPFs.FindClient.DTOs;
using LormeDor.Plugins.Front.JoinLeader.WPFs.PointsWindow.DTOs;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.InMemory;
using Xunit;

namespace JoinLeader.Tests
{
    public class LoyaltyTests
    {
        /// <summary>
        /// The saved tokens live in this file. Its last write time decides whether they are
        /// refreshed before the next request.
        /// </summary>
        private static string AuthPath => Path.Combine(TestHost.DataDirectory, "authData.json");

        /// <summary>
        /// Both the order link and the balance carry the guest id. The stored PayedBonus is the sum
        /// that the bonus payment type is expected to copy into a bonus payment.
        /// </summary>
        private static void Link(Guid orderId, string clientId, decimal payedBonus) =>
            JoinLeaderPlugin.PaymentStorage.AddOrUpdate(orderId, new ClientOrderPaymentItem
            {
                Id = orderId,
                ClientInfo = new ClientInfo { Data = new Data { ClientId = clientId } },
                BalanceClient = new BalanceClientDTO { ClientId = clientId, CrmId = "11", PayedBonus = payedBonus },
            });

        [Fact]
        public void StaffSignInSavesTokensThatLaterRequestsCarryAndRefreshes()
        {
            var front = TestHost.NewFront();

            Assert.Equal(HttpStatusCode.Unauthorized, HttpClientJoinLeader.SendRequest("POST", "/auth/login/stuff", new { login = "cashier", password = "wrong" }, "Auth").StatusCode);

            TestHost.SignIn();
            var saved = JObject.Parse(File.ReadAllText(AuthPath));
            Assert.Equal(7, (int)saved["stuff_id"]);
            Assert.Equal(HttpStatusCode.OK, HttpClientJoinLeader.SendRequest("GET", "/api/v1/clients/single?search_value=100200", null, "Get").StatusCode);
            // Neither the string secret nor the refresh token may reach the log.
            Assert.DoesNotContain(front.Log(), l => l.Contains("secret") || l.Contains((string)saved["refresh_token"]));

            // Tokens older than an hour are refreshed and saved before the request goes out.
            front = TestHost.NewFront();
            File.WriteAllText(AuthPath, saved.ToString());
            File.SetLastWriteTime(AuthPath, DateTime.Now.AddMinutes(-61));
            Assert.Equal(HttpStatusCode.OK, HttpClientJoinLeader.SendRequest("GET", "/api/v1/clients/single?search_value=100200", null, "Get").StatusCode);
            var refreshed = JObject.Parse(File.ReadAllText(AuthPath));
            Assert.NotEqual((string)saved["access_token"], (string)refreshed["access_token"]);
            Assert.True(File.GetLastWriteTime(AuthPath) > DateTime.Now.AddMinutes(-1));
            Assert.DoesNotContain(front.Log(), l => l.Contains((string)saved["refresh_token"]) || l.Contains((string)refreshed["refresh_token"]));
        }

        [Fact]
        public void FindsGuestByPhoneCardAndQr()
        {
            var front = TestHost.NewFront();
            TestHost.SignIn();
            var order = front.NewOrder(1, TestHost.BorschtId);

            front.DialogAnswers.Enqueue(new PhoneInputDialogResult("+79001234567"));
            Assert.Equal("c-1", FindClientDialog.ShowPopup((order, front)).Data.ClientId);
            front.DialogAnswers.Enqueue(new StringInputDialogResult("100300"));
            Assert.Equal("Smirnova", FindClientDialog.ShowPopup((order, front)).Data.LastName);
            front.DialogAnswers.Enqueue(new BarcodeInputDialogResult("qr-ivan"));
            var byQr = FindClientDialog.ShowPopup((order, front));
            Assert.Equal(TestHost.Loyalty.Balance("c-1"), byQr.Data.Bonus);
            Assert.Equal(30m, byQr.Data.MaxPercent);
        }

        [Fact]
        public void UnknownGuestOrCancelGivesNull()
        {
            var front = TestHost.NewFront();
            TestHost.SignIn();
            var order = front.NewOrder(1, TestHost.BorschtId);

            front.DialogAnswers.Enqueue(new PhoneInputDialogResult("+70000000000"));
            Assert.Null(FindClientDialog.ShowPopup((order, front)));
            Assert.Contains($"{Resources.FindClint}: {Resources.ClientNotFound}", front.Popups);

            front.DialogAnswers.Enqueue(null);
            Assert.Null(FindClientDialog.ShowPopup((order, front)));
        }

        [Fact]
        public void LinkingWithNoGuestFoundGivesErrorAndStoresNothing()
        {
            var front = TestHost.NewFront();
            TestHost.SignIn();
            using (new JoinLeaderPlugin())
            {
                var order = front.NewOrder(1, TestHost.BorschtId);
                front.DialogAnswers.Enqueue(new StringInputDialogResult("999999"));

                // The edit button runs the guest search with the queued number. No guest matches,
                // so an error is expected and no link is stored.
                front.PressOrderEditButton("JoinLeader", order.Id);

                Assert.Contains("Error: " + Resources.ClientNotFound, front.Messages);
                Assert.False(JoinLeaderPlugin.PaymentStorage.Contains(order.Id));
            }
        }

        [Fact]
        public void BonusPaymentTypeTakesTheStoredBonusOrZero()
        {
            var front = TestHost.NewFront();
            using (new JoinLeaderPlugin())
            {
                var processor = front.PaymentSystems[PaymentProcessor.SystemKey];
                var linked = front.NewOrder(1, TestHost.BorschtId);
                Link(linked.Id, "c-1", 120);
                var item = linked.Pay(front.Bonus(), 0);
                // Calls the processor directly. The linked order's bonus payment of 0 is expected
                // to become the stored 120, while the unlinked order's 50 becomes 0.
                processor.OnPaymentAdded(linked, item, front, front, front, front, front);
                Assert.Equal(120m, linked.PaymentList.Single().Sum);

                var other = front.NewOrder(2, TestHost.BorschtId);
                var otherItem = other.Pay(front.Bonus(), 50);
                processor.OnPaymentAdded(other, otherItem, front, front, front, front, front);
                Assert.Equal(0m, other.PaymentList.Single().Sum);

                // No guest found (the cashier cancels the search): the payment is cancelled.
                front.DialogAnswers.Enqueue(null);
                // On the payment screen an unlinked order first needs a guest. The cancelled
                // search is expected to throw PaymentActionCancelledException, so the bonus
                // payment is not added.
                Assert.Throws<PaymentActionCancelledException>(() => front.AddPaymentOnPaymentScreen(other.Id, front.Bonus().Id));
            }
        }

        [Fact]
        public void UnlinkRemovesBonusPaymentsAndTheLinkOfOrderAndOfEverySplitPart()
        {
            var front = TestHost.NewFront();
            using (new JoinLeaderPlugin())
            {
                var order = front.NewOrder(1, TestHost.BorschtId);
                order.Pay(front.Bonus(), 100);
                order.Pay(front.Cash(), 50);
                Link(order.Id, "c-1", 100);

                // Expected to remove the order's bonus payment, keep the cash one and drop the
                // link.
                front.PressPaymentScreenButton(Resources.UnlinkGuest, order.Id);

                Assert.Equal("Cash", order.PaymentList.Single().Type.Name);
                Assert.False(JoinLeaderPlugin.PaymentStorage.Contains(order.Id));

                var split = front.NewOrder(2, TestHost.BorschtId, TestHost.LemonadeId);
                Link(split.Id, "c-1", 100);
                var parts = front.SplitOrderBetweenCashRegisters(null, split).Cast<Order>().ToList();
                parts[0].Pay(front.Bonus(), 60);
                parts[1].Pay(front.Bonus(), 40);
                parts[1].Pay(front.Cash(), 10);
                Link(parts[0].Id, "c-1", 60);

                // The button is pressed on the second part only. It is still expected to clear the
                // first part's bonus payment and to drop the links of both the original order and
                // the first part. The first part had only a bonus payment, so its list ends empty.
                front.PressPaymentScreenButton(Resources.UnlinkGuest, parts[1].Id);

                Assert.Empty(parts[0].PaymentList);
                Assert.Equal("Cash", parts[1].PaymentList.Single().Type.Name);
                Assert.False(JoinLeaderPlugin.PaymentStorage.Contains(split.Id));
                Assert.False(JoinLeaderPlugin.PaymentStorage.Contains(parts[0].Id));
            }
        }

        [Fact]
        public void ClosingTheChequeSendsWriteOffOrAccrualAndDropsTheLink()
        {
            var front = TestHost.NewFront();
            TestHost.SignIn();
            using (new JoinLeaderPlugin())
            {
                var balance = TestHost.Loyalty.Balance("c-1");
                var order = front.NewOrder(1, TestHost.BorschtId);
                order.Pay(front.Bonus(), 150);
                order.Pay(front.Cash(), 450);
                Link(order.Id, "c-1", 100);
                // Puts the order in Bill status. The open order below shows that without this step
                // closing sends no transaction.
                front.PrintBill(order.Id);
                front.PayOrder(null, order);

                var writeOff = TestHost.Loyalty.Transactions.Single();
                Assert.Equal(150m, (decimal)writeOff["payed_bonus"]);
                Assert.Equal(450m, (decimal)writeOff["sum_check"]);
                Assert.Equal(600m, (decimal)writeOff["sum_order"]);
                Assert.Equal(balance - 150, TestHost.Loyalty.Balance("c-1"));
                Assert.False(JoinLeaderPlugin.PaymentStorage.Contains(order.Id));

                // This order has no bonus payment, so its transaction is expected to carry
                // payed_bonus 0 and the 400 cash as sum_check.
                var accrual = front.NewOrder(2, TestHost.LemonadeId);
                accrual.Pay(front.Cash(), 400);
                Link(accrual.Id, "c-1", 100);
                front.PrintBill(accrual.Id);
                front.PayOrder(null, accrual);

                Assert.Equal(0m, (decimal)TestHost.Loyalty.Transactions[1]["payed_bonus"]);
                Assert.Equal(400m, (decimal)TestHost.Loyalty.Transactions[1]["sum_check"]);

                // An order not in Bill status sends nothing.
                var open = front.NewOrder(2, TestHost.LemonadeId);
                open.Pay(front.Cash(), 400);
                // This order is closed without PrintBill, so the transaction count stays at 2.
                Link(open.Id, "c-1", 0);
                front.PayOrder(null, open);
                Assert.Equal(2, TestHost.Loyalty.Transactions.Count);
            }
        }

        [Fact]
        public void SplitOrderSendsOneTransactionWhenItsLastPartCloses()
        {
            var front = TestHost.NewFront();
            TestHost.SignIn();
            using (new JoinLeaderPlugin())
            {
                var order = front.NewOrder(1, TestHost.BorschtId, TestHost.LemonadeId);
                Link(order.Id, "c-1", 100);
                var parts = front.SplitOrderBetweenCashRegisters(null, order).Cast<Order>().ToList();
                parts[0].Pay(front.Bonus(), 100);
                parts[0].Pay(front.Cash(), 500);
                parts[1].Pay(front.Bonus(), 50);
                parts[1].Pay(front.Cash(), 350);

                // Closing only the first part sends nothing. The transaction waits for the last
                // part.
                front.PayOrder(null, parts[0]);
                Assert.Empty(TestHost.Loyalty.Transactions);

                front.PayOrder(null, parts[1]);
                // Worked example: the bonus is 100 + 50 = 150 and the cash is 500 + 350 = 850.
                // Only the original order was linked, and its link is expected to be gone
                // afterwards.
                var transaction = TestHost.Loyalty.Transactions.Single();
                Assert.Equal(150m, (decimal)transaction["payed_bonus"]);
                Assert.Equal(850m, (decimal)transaction["sum_check"]);
                Assert.False(JoinLeaderPlugin.PaymentStorage.Contains(order.Id));
            }
        }
    }
}
