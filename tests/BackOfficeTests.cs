using System.IO;
using System.Linq;
using LormeDor.Plugins.Front.JoinLeader;
using LormeDor.Plugins.Front.JoinLeader.Properties;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace JoinLeader.Tests
{
    public class BackOfficeTests
    {
        [Fact]
        public void StartAndMenuButtonFillTheCookingPlaceCachesAndSaveThem()
        {
            var front = TestHost.NewFront();
            using (new JoinLeaderPlugin())
            {
                // The product cache gives the borscht only a place type id, which turns into a
                // name through the second cache, so both caches have to be filled by the time the
                // constructor returns.
                var borscht = JoinLeaderPlugin.ProductCookingPlaceTypes.GetById(TestHost.BorschtId);
                Assert.Equal("Kitchen", JoinLeaderPlugin.CookingPlaceTypes.GetById(borscht.PlaceType.Value).Name);
                Assert.Contains("Kitchen", File.ReadAllText(Path.Combine(TestHost.DataDirectory, "cookingPlaceTypesCache.json")));

                // Clearing first means the next assertion can only pass if the menu button fetched
                // the list again, in the server's order, rather than showing what the start left.
                JoinLeaderPlugin.CookingPlaceTypes.Clear();
                front.PressPluginMenuButton(Resources.UpdateCookingPlaceTypes);
                Assert.Equal(new[] { "Kitchen", "Bar" }, JoinLeaderPlugin.CookingPlaceTypes.Items.Select(c => c.Name));
                Assert.Equal(0, TestHost.BackOffice.OpenSessions);
            }
        }

        [Fact]
        public void WrongPasswordGivesNoDataAndTheCachesKeepWhatTheyHad()
        {
            TestHost.NewFront();
            using (new JoinLeaderPlugin())
            {
                // Writes a wrong password into the connection data. Both fetches then give null,
                // and the update is expected to keep the two entries each cache got at start
                // instead of emptying them.
                TestHost.WriteTrnData("wrong");

                Assert.Null(ApiServer.GetProductsWithCookingPlaceType());
                Assert.Null(ApiServer.GetCookingPlaceTypes());
                JoinLeaderPlugin.UpdateCookingPlaceTypes();
                Assert.Equal(2, JoinLeaderPlugin.CookingPlaceTypes.Items.Count());
                Assert.Equal(2, JoinLeaderPlugin.ProductCookingPlaceTypes.Items.Count());
            }
        }

        [Fact]
        public void ReportSendsItsFieldListsAndDeserialisesTheRows()
        {
            TestHost.NewFront();

            // The preview and the full request send different field lists. The preview row has no
            // DishName, and the wider date range of the full request yields three rows.
            var preview = ApiServer.GetReport<JObject>("2026-12-01", "2026-12-03", ApiServer.TypeRequest.Preview)["data"];
            var row = preview.Single();
            Assert.Equal("o-1", (string)row["UniqOrderId.Id"]);
            Assert.Equal(450m, (decimal)row["DishDiscountSumInt"]);
            Assert.Null(row["DishName"]);

            var full = ApiServer.GetReport<JObject>("2026-12-01", "2026-12-05", ApiServer.TypeRequest.FullData)["data"];
            Assert.Equal(new[] { "Borscht", "Lemonade", "Borscht" }, full.Select(r => (string)r["DishName"]));
            Assert.Equal(60m, (decimal)full[2]["VAT.Sum"]);
            Assert.Equal(0, TestHost.BackOffice.OpenSessions);

            // A logout slower than its one second timeout keeps the report already read. The slow
            // server has a port of its own, as the request that timed out may hold its connection.
            using (var slow = new BackOfficeServer(TestHost.FreePort(), (JObject)TestHost.Data["backOffice"]) { LogoutDelayMs = 1500 })
            {
                TestHost.WriteTrnData("resto", slow.Url);
                // The one preview row is expected back even though the logout has not answered
                // within its timeout. WaitUntil then shows the server still closes the session
                // once its delay has passed.
                Assert.Single(ApiServer.GetReport<JObject>("2026-12-01", "2026-12-03", ApiServer.TypeRequest.Preview)["data"]);
                Assert.True(TestHost.WaitUntil(() => slow.OpenSessions == 0));
            }
        }
    }
}
