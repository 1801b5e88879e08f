/*
 * Tests the beacon checker plug-in against beacons written into the current user's registry, and
 * runs tests one at a time because every test shares the same Store key. Each test starts and ends
 * with that key deleted. CheckerFor writes the given addresses under one account, the way the
 * example host does, and then creates the plug-in. The RunTest checks point the plug-in at a
 * BeaconServer, which controls the HTTP status that each request gets.
 */
using System.Linq;
using BeaconChecker.Properties;
using Config;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeaconChecker.Tests
{
    /// <summary>
    /// Writes beacons into the current user's registry, where the plug-in reads them, and
    /// loads the plug-in as the host does. The Store key is cleared before each test and removed
    /// after it.
    /// </summary>
    public class BeaconCheckerPluginTests : System.IDisposable
    {
        private const string StoreKeyName = "SOFTWARE\\Citrix\\Receiver\\SR\\Store";

        public BeaconCheckerPluginTests()
        {
            // With throwOnMissingSubKey false, a missing key is no error, so the first test on a
            // clean registry passes this step too.
            Registry.CurrentUser.DeleteSubKeyTree(StoreKeyName, false);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(StoreKeyName, false);
        }

        private static void AddBeacon(string account, string beaconsKeyName, string type, string address)
        {
            // Example: ("first", "BEACONS", "Addr0", ...) writes to
            // SOFTWARE\Citrix\Receiver\SR\Store\first\BEACONS\Internal\Addr0, with an Address
            // value.
            var keyName = string.Join("\\", StoreKeyName, account, beaconsKeyName, "Internal", type);
            using (var key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue("Address", address);
            }
        }

        private static IChecker CheckerFor(params string[] addresses)
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                // Type keys Addr0, Addr1 and so on under the account "account", in the order the
                // addresses are given.
                AddBeacon("account", "Beacons", "Addr" + i, addresses[i]);
            }
            return new BeaconCheckerPlugin();
        }

        [Fact]
        public void GetBeaconAddresses_CollectsEachAddressOnceFromEveryBeaconsKey()
        {
            // The expected result requires that the beacons key is found whatever its case, that
            // an address under two accounts counts once, that a key with another name (Gateways)
            // is ignored, and that a type key without an Address value adds nothing.
            AddBeacon("first", "BEACONS", "Addr0", "https://a.example");
            AddBeacon("first", "BEACONS", "Addr1", "https://b.example");
            AddBeacon("second", "beacons", "Addr0", "https://a.example");
            AddBeacon("third", "Gateways", "Addr0", "https://c.example");
            Registry.CurrentUser.CreateSubKey(string.Join("\\", StoreKeyName, "first", "BEACONS", "Internal", "NoAddress")).Close();

            var addresses = BeaconCheckerPlugin.GetBeaconAddresses();

            // Sorted so that the test does not depend on the order the plug-in returns.
            Assert.Equal(new[] { "https://a.example", "https://b.example" }, addresses.OrderBy(a => a));
        }

        [Fact]
        public void GetBeaconAddresses_WithoutStoreKey_IsEmpty()
        {
            Assert.Empty(BeaconCheckerPlugin.GetBeaconAddresses());
        }

        [Fact]
        public void GetTestsInfo_ListsOneCheckPerAddress_SharesAddUpTo100()
        {
            var infos = CheckerFor("https://a.example", "https://b.example", "https://c.example").GetTestsInfo();

            // Names are the test_beacon resource followed by a 1-based index, one per address.
            Assert.Equal(new[] { 1, 2, 3 }.Select(n => Resources.test_beacon + n), infos.Select(i => i.Name));
            Assert.All(infos, i => Assert.Equal(Resources.suite_beacon, i.Suite));
            // Dividing 100 over three checks gives 33 each with 1 left over, which the first check
            // gets: 34, 33, 33.
            Assert.Equal(new[] { 34, 33, 33 }, infos.Select(i => i.PercentOfTotalTime));
        }

        [Fact]
        public void GetTestsInfo_WithoutAddresses_ListsNoCheck()
        {
            Assert.Empty(new BeaconCheckerPlugin().GetTestsInfo());
        }

        [Theory]
        [InlineData(10, ResultCode.Pass, nameof(Resources.details_beacon_pass))]
        [InlineData(5, ResultCode.Unknown, nameof(Resources.details_beacon_partial))]
        public void RunTest_RatesAddressByOkAnswers(int okRequests, ResultCode expectedCode, string expectedMessage)
        {
            // The last test shows that one run makes 10 requests. So 10 OK answers expect Pass,
            // while 5 OK answers followed by 204s expect Unknown with the partial message.
            using (var server = new BeaconServer(n => n <= okRequests ? 200 : 204))
            {
                var checker = CheckerFor(server.Address);

                var result = checker.RunTest(checker.GetTestsInfo()[0].Name);

                Assert.Equal(expectedCode, result.Code);
                // The theory passes a resource name because attribute arguments must be constants,
                // so the text is looked up here and formatted with the address.
                Assert.Equal(string.Format(Resources.ResourceManager.GetString(expectedMessage), server.Address), result.Message);
            }
        }

        [Fact]
        public void RunTest_NothingListening_Fails()
        {
            // Nothing listens on a port that FreePort has just released, so the plug-in's requests
            // there are expected to fail.
            var address = "http://127.0.0.1:" + BeaconServer.FreePort() + "/";
            var checker = CheckerFor(address);

            var result = checker.RunTest(checker.GetTestsInfo()[0].Name);

            Assert.Equal(ResultCode.Fail, result.Code);
            Assert.Equal(string.Format(Resources.details_beacon_fail, address), result.Message);
        }

        [Fact]
        public void RunTest_UnknownName_FailsNamingIt()
        {
            var result = CheckerFor("https://a.example").RunTest("no such check");

            Assert.Equal(ResultCode.Fail, result.Code);
            Assert.Equal(string.Format(Resources.Error_UnknownTest_0, "no such check"), result.Message);
        }

        [Fact]
        public void RunTest_KeepsResultPerAddressUntilGetTestsInfo()
        {
            using (var server = new BeaconServer(n => 200))
            {
                var checker = CheckerFor(server.Address);
                var name = checker.GetTestsInfo()[0].Name;

                checker.RunTest(name);
                checker.RunTest(name);
                // Ten requests, not twenty: the second run reuses the result kept from the first.
                Assert.Equal(10, server.Requests);

                // GetTestsInfo drops the kept results, so the next run queries the server again.
                checker.GetTestsInfo();
                checker.RunTest(name);
                Assert.Equal(20, server.Requests);
            }
        }
    }
}
