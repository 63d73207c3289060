/*
 * Checks that starting the plug-in on a fresh in-memory front registers its payment system, menu,
 * order-edit and payment-screen buttons and a notification subscription, and that disposing it
 * removes the payment system, the order-edit buttons and the subscription; it also checks that a
 * blank server address produces an error message.
 */
using System.Linq;
using LormeDor.Plugins.Front.JoinLeader;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using Xunit;

namespace JoinLeader.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void StartRegistersPaymentSystemButtonsAndObserversAndDisposeReleasesThem()
        {
            var front = TestHost.NewFront();
            var plugin = new JoinLeaderPlugin();

            Assert.IsType<PaymentProcessor>(front.PaymentSystems["JoinLeader"]);
            Assert.Contains(Resources.JoinLeaderAuthorization, front.PluginMenuButtons.Keys);
            Assert.Contains(Resources.UpdateCookingPlaceTypes, front.PluginMenuButtons.Keys);
            Assert.Contains("JoinLeader", front.OrderEditButtons.Keys);
            Assert.Contains(Resources.UnlinkGuest, front.PaymentScreenButtons.Keys);
            Assert.True(front.AnyNotificationSubscribed);
            Assert.Contains("Notification: Plugin started", front.Messages);

            plugin.Dispose();

            Assert.Empty(front.PaymentSystems);
            Assert.Empty(front.OrderEditButtons);
            Assert.False(front.AnyNotificationSubscribed);
        }

        [Fact]
        public void EmptyServerAddressGivesWrongAddressError()
        {
            var front = TestHost.NewFront();
            AppSettings.Default.Url = "";

            using (new JoinLeaderPlugin())
                Assert.Contains("Error: " + Resources.WrongAdress, front.Messages);
        }
    }
}
