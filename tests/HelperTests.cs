/*
 * Checks the plugin logger's line format, the credentials helper and the Guid trimming used in
 * those log lines. One fixed Guid serves all three tests, so its trimmed form, the first four and
 * last four characters, can be written out in the expected strings.
 */
using System;
using System.Linq;
using LormeDor.Plugins.Front.JoinLeader.Extensions;
using LormeDor.Plugins.Front.JoinLeader.Helpers;
using LormeDor.Plugins.Front.JoinLeader.Logger;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Xunit;

namespace JoinLeader.Tests
{
    public class HelperTests
    {
        private static readonly Guid Id = Guid.Parse("1a2b3c4d-0000-1111-2222-333344449f0e");

        /// <summary>
        /// Gives the logger only the two values it prints for a kitchen order, the number and the
        /// Id.
        /// </summary>
        private class KitchenOrder : IKitchenOrder
        {
            public Guid Id { get; set; }
            public int Number { get; set; }
        }

        [Fact]
        public void LoggerTagsClassCallerAndOrderReference()
        {
            var front = TestHost.NewFront();
            var order = front.NewOrder(1, TestHost.BorschtId);
            order.Id = Id;
            var logger = new PluginLogger("Tests");

            logger.InfoOrder("paid", order);
            logger.InfoKOrder("cooked", new KitchenOrder { Id = Id, Number = 9 });
            logger.InfoKOrderIdCallerOnly(Id);
            logger.WarnOrder("late", order);
            logger.ErrorOrder("failed", Id);
            logger.InfoOrder("no order", (Guid?)null);

            // Expected line shape: the level, then the logger name and the calling method in
            // brackets, then the text. An order adds "(O #number-trim)" and a kitchen order "(KO
            // #number-trim)". A bare Guid adds "(O-trim)" with no number, the caller-only call
            // logs just "KO-trim", and a null id adds nothing.
            Assert.Equal(new[]
            {
                $"INFO [Tests:{nameof(LoggerTagsClassCallerAndOrderReference)}] paid (O #{order.Number}-1a2b..9f0e)",
                $"INFO [Tests:{nameof(LoggerTagsClassCallerAndOrderReference)}] cooked (KO #9-1a2b..9f0e)",
                $"INFO [Tests:{nameof(LoggerTagsClassCallerAndOrderReference)}] KO-1a2b..9f0e",
                $"WARN [Tests:{nameof(LoggerTagsClassCallerAndOrderReference)}] late (O #{order.Number}-1a2b..9f0e)",
                $"ERROR [Tests:{nameof(LoggerTagsClassCallerAndOrderReference)}] failed (O-1a2b..9f0e)",
                $"INFO [Tests:{nameof(LoggerTagsClassCallerAndOrderReference)}] no order",
            }, front.Log().Where(l => l.Contains("[Tests:")));
        }

        [Fact]
        public void CredentialsComeFromTheFrontAndAFailedSignInIsLoggedAndRethrown()
        {
            var front = TestHost.NewFront();
            Assert.NotNull(CredentialsHelper.GetCredentials());

            // With Operations set to null, the helper is expected to log an ERROR from
            // GetCredentials and then rethrow the NullReferenceException rather than return null.
            PluginContext.Operations = null;
            Assert.Throws<NullReferenceException>(() => CredentialsHelper.GetCredentials());
            Assert.Contains(front.Log(), l => l.StartsWith("ERROR [CredentialsHelper:GetCredentials]") && l.Contains("authentication by pin code failed"));
        }

        [Fact]
        public void TrimKeepsTheWholeGuidOutsideOneToSeventeen()
        {
            // The Guid text is 36 characters long. By default 4 are kept at each end. With 17, the
            // two ends cover 34 characters, so the middle two are replaced by "..". With 18 the
            // ends would cover all 36, so the whole string comes back, as it also does for 0.
            Assert.Equal("1a2b..9f0e", Id.ToTrimString());
            Assert.Equal("1a2b3c4d-0000-111..2222-333344449f0e", Id.ToTrimString(17));
            Assert.Equal(Id.ToString(), Id.ToTrimString(18));
            Assert.Equal(Id.ToString(), Id.ToTrimString(0));
        }
    }
}
