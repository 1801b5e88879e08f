/*
 * Finds beacon addresses in the current user's registry store, turns each distinct address into a
 * test case, and runs each test by sending ten HTTP GET requests to that address. The constructor
 * builds one test suite from the registry and indexes its tests by name. GetTestsInfo reports each
 * test's share of the total estimated time and clears the result cache, and RunTest(string) looks
 * a test up by name and maps its outcome to a ResultCode. Results are cached per address in
 * resultCache until the next GetTestsInfo call, so repeated runs in between reuse the first
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using Config;
using Microsoft.Win32;

namespace BeaconChecker
{
    public class BeaconCheckerPlugin: IChecker
    {
        private const string UserAgent = "CitrixReceiver";
        private const string PingURL = "https://ping.citrix.com";
        private const string ExpectedOutcome = "Citrix\r\n";

        /// <summary>
        /// Built once in the constructor from the registry, so beacons added later are not seen by
        /// this instance.
        /// </summary>
        private List<BeaconTestSuite> testSuites;
        /// <summary>
        /// Index used by RunTest(string); keys are the generated test names.
        /// </summary>
        private Dictionary<String, BeaconTestCase> nameToTestDict = new Dictionary<string, BeaconTestCase>();

        /// <summary>
        /// Keyed by beacon address, not test name; cleared by GetTestsInfo so each new listing
        /// starts with fresh checks.
        /// </summary>
        private Dictionary<String, BeaconTestResult> resultCache = new Dictionary<string, BeaconTestResult>();


        /// <summary>
        /// Reads the registry immediately, so constructing the plugin costs a registry walk but no
        /// network traffic.
        /// </summary>
        public BeaconCheckerPlugin()
        {
            this.testSuites = ListTestSuites();

            foreach (var suite in this.testSuites)
            {
                foreach (var test in suite.Tests)
                {
                    // Names are generated with a unique index, but any duplicate would overwrite
                    // the earlier test.
                    this.nameToTestDict[test.Name] = test;
                }
            }
        }

        /// <summary>
        /// Copies the given suites into a new list.
        /// </summary>
        private static List<BeaconTestSuite> TestSuitesList(params BeaconTestSuite[] suites)
        {
            return new List<BeaconTestSuite>(suites);
        }


        /// <summary>
        /// Walks Store\&lt;account&gt;\Beacons\&lt;usage&gt;\&lt;beacon type&gt; and collects each
        /// Address value; keys that cannot be opened or lack an Address are skipped, and a missing
        /// store key yields an empty set.
        /// </summary>
        public static HashSet<String> GetBeaconAddresses()
        {
            var addresses = new HashSet<String>();

            var storeSubKeyName = "SOFTWARE\\Citrix\\Receiver\\SR\\Store";
            using (var key = Registry.CurrentUser.OpenSubKey(storeSubKeyName))
            {
                if(key == null)
                {
                    return addresses;
                }
                foreach (var accountKeyName in key.GetSubKeyNames()) //list receiver accounts proto://url
                {
                    using (var accountStoreKey = key.OpenSubKey(accountKeyName))
                    {
                        if(accountStoreKey == null)
                        {
                            continue;
                        }
                        var storeSubKeysNames = accountStoreKey.GetSubKeyNames();
                        // Matches the Beacons subkey name in any letter case; accounts without one
                        // contribute nothing.
                        var beaconsKeyName = storeSubKeysNames.FirstOrDefault(sk => // Find the key named 'beacons'
                                    sk.Equals("Beacons", StringComparison.OrdinalIgnoreCase));
                        if (beaconsKeyName == null)
                        {
                            continue;
                        }

                        using (var beaconsKey = accountStoreKey.OpenSubKey(beaconsKeyName))
                        {
                            if(beaconsKey == null)
                            {
                                continue;
                            }
                            foreach (var usageKeyName in beaconsKey.GetSubKeyNames())
                            {

                                using (var usageKey = beaconsKey.OpenSubKey(usageKeyName))
                                {
                                    if (usageKey == null)
                                    {
                                        continue;
                                    }
                                    foreach (var beaconTypeKeyName in usageKey.GetSubKeyNames())
                                    {
                                        using (var beaconTypeKey = usageKey.OpenSubKey(beaconTypeKeyName))
                                        {
                                            if (beaconTypeKey == null)
                                            {
                                                continue;
                                            }
                                            // GetValue returns null when Address is absent. Such a
                                            // key holds no beacon and is skipped.
                                            var address = (string)beaconTypeKey.GetValue("Address");
                                            if (address == null)
                                            {
                                                continue;
                                            }
                                            // The HashSet drops addresses repeated across accounts
                                            // or usages, so each address is tested only once.
                                            addresses.Add(address);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return addresses;
            }
        }

        /// <summary>
        /// Always returns exactly one suite, whose test array is empty when the registry holds no
        /// beacon addresses.
        /// </summary>
        private static List<BeaconTestSuite> ListTestSuites()
        {
            var beaconTestSuites = new List<BeaconTestSuite>();

            var distinctBeaconAddresses = GetBeaconAddresses();
            var testArr = new BeaconTestCase[distinctBeaconAddresses.Count];
            // ElementAt enumerates the set on each call, so test numbers follow the set's
            // enumeration order rather than registry order.
            for (int i = 0; i < distinctBeaconAddresses.Count; i++)
            {
                // Test names are a resource prefix plus a 1-based index, e.g. the second address
                // gets the prefix followed by "2".
                testArr[i] = new BeaconTestCase(
                    Properties.Resources.test_beacon + (i + 1).ToString(),
                    TimeSpan.FromMilliseconds(100),
                    distinctBeaconAddresses.ElementAt(i));
            }

            beaconTestSuites.Add(new BeaconTestSuite(Properties.Resources.suite_beacon, testArr));

            return beaconTestSuites;
            
        }

        public List<TestInfo> GetTestsInfo()
        {
            // Listing tests marks the start of a new run, so earlier cached reachability results
            // are discarded here.
            resultCache.Clear();

            // Every test estimates 100 ms, so with n tests the total is n * 100 ms; with no tests
            // both loops are skipped and no division happens.
            var totalEstimatedDuration = TimeSpan.Zero;
            foreach (var suite in this.testSuites)
            {
                foreach (var test in suite.Tests)
                {
                    totalEstimatedDuration += test.EstimatedDuration;
                }
            }

            var testsInfo = new List<TestInfo>();
            foreach (var suite in this.testSuites)
            {
                foreach (var test in suite.Tests)
                {
                    var testInfo = new TestInfo();
                    testInfo.Name = test.Name;
                    testInfo.Suite = suite.Name;
                    // Integer cast truncates each share, so the sum can fall short of 100. With
                    // three tests of 100 ms each, every share is 100 * 100 / 300 = 33, and the
                    // sum is 99.
                    testInfo.PercentOfTotalTime = (int)(test.EstimatedDuration.TotalMilliseconds * 100 / totalEstimatedDuration.TotalMilliseconds);

                    testsInfo.Add(testInfo);
                }
            }

            // percentages must sum to 100 so we need to stretch or shrink the allocated time
            // for one of the tests (in this case first) to make up for any rounding precision loss
            if (testsInfo.Count > 0)
            {
                var total = 0;
                foreach (var info in testsInfo)
                {
                    total += info.PercentOfTotalTime;
                }

                // The first test absorbs the rounding gap: shares of 33, 33 and 33 total 99, so
                // the first becomes 100 - 99 + 33 = 34.
                testsInfo[0].PercentOfTotalTime = 100 - total + testsInfo[0].PercentOfTotalTime;
            }


            return testsInfo;
        }

        /// <summary>
        /// An unknown name yields a Fail result with an error message instead of throwing; testName
        /// must not be null, since Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public TestResult RunTest(string testName)
        {
            var test = Utils.GetValueOrDefault(this.nameToTestDict, testName);
            if (test == null)
            {
                return new TestResult
                {
                    Message = string.Format(Properties.Resources.Error_UnknownTest_0, testName),
                    Code = ResultCode.Fail
                };
            }

            // Only Passed and Failed map to Pass and Fail; a partial reachability result surfaces
            // as Unknown.
            var result = this.RunTest(test);

            return new TestResult
            {
                Code = BeaconTestResult.StatusToCode(result.Status),
                Message = result.Message
            };
        }

        /// <summary>
        /// Returns the cached result for the test's address if one exists; otherwise runs the
        /// ten-request check and caches its outcome.
        /// </summary>
        private BeaconTestResult RunTest(BeaconTestCase test)
        {
            var cachedResult = Utils.GetValueOrDefault(this.resultCache, test.Address);
            if (cachedResult != null)
            {
                return cachedResult;
            }

            var result = CheckServerReachability(test.Address);
            this.resultCache[test.Address] = result;
            return result;
        }


        /// <summary>
        /// Sends ten sequential requests and grades the number of 200 OK responses: 8 to 10 pass, 1
        /// to 7 pass with issues, 0 fails.
        /// </summary>
        private static BeaconTestResult CheckServerReachability(string address)
        {
            var succeededCounter = 0;
            try
            {
                // SecurityProtocol is process-wide, so this setting also applies to every later
                // request made through ServicePointManager in the process.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 |
                                 System.Net.SecurityProtocolType.Tls13;

                for (int i = 0; i < 10; i++)
                {
                    var request = (HttpWebRequest)WebRequest.Create(address);
                    request.UserAgent = UserAgent;
                    // GetResponse throws a WebException for error statuses and network failures,
                    // so only non-error codes other than 200 reach the check below without an
                    // exception.
                    var response = (HttpWebResponse)request.GetResponse();
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        succeededCounter++;
                    }
                    response.Close();
                }

            }
            catch (Exception)
            {
                // One exception on any attempt fails the whole check, even if earlier attempts
                // succeeded; e.g. 9 OK responses followed by a timeout give Failed.
                return BeaconTestResult.Failed(string.Format(Properties.Resources.details_beacon_fail, address));
            }

            // More than seven means at least 8 of the 10 requests returned 200 OK.
            if (succeededCounter > 7)
            {
                return BeaconTestResult.Passed(string.Format(Properties.Resources.details_beacon_pass, address));
            }

            if (succeededCounter == 0)
            {
                return BeaconTestResult.Failed(string.Format(Properties.Resources.details_beacon_fail, address));
            }

            // Reached for 1 to 7 successful responses, e.g. 5 OK replies and 5 non-200 success
            // codes.
            return BeaconTestResult.PassedWithIssues(string.Format(Properties.Resources.details_beacon_partial, address));
        }

    }

    /// <summary>
    /// A single beacon test: its generated name, the estimated duration used for progress shares,
    /// and the address to request.
    /// </summary>
    class BeaconTestCase
    {
        public string Name;
        public TimeSpan EstimatedDuration;
        public string Address;

        public BeaconTestCase(string name, TimeSpan estimatedDuration, String address)
        {
            this.Name = name;
            this.EstimatedDuration = estimatedDuration;
            this.Address = address;
        }
    }

    /// <summary>
    /// Outcome of one reachability check, created only through the static factories because the
    /// constructor is private.
    /// </summary>
    class BeaconTestResult
    {
        public BeaconTestStatus Status;
        public string Message;

        BeaconTestResult(BeaconTestStatus status, string message)
        {
            this.Status = status;
            this.Message = message;
        }

        public static BeaconTestResult Blocked(string message)
        {
            return new BeaconTestResult(BeaconTestStatus.Blocked, message);
        }

        public static BeaconTestResult Passed(string message)
        {
            return new BeaconTestResult(BeaconTestStatus.Passed, message);
        }

        public static BeaconTestResult PassedWithIssues(string message)
        {
            return new BeaconTestResult(BeaconTestStatus.PassedWithIssues, message);
        }

        public static BeaconTestResult Failed(string message)
        {
            return new BeaconTestResult(BeaconTestStatus.Failed, message);
        }

        /// <summary>
        /// Collapses the five statuses into three codes; NotRun, Blocked, PassedWithIssues and any
        /// unlisted value all become Unknown.
        /// </summary>
        public static ResultCode StatusToCode(BeaconTestStatus status)
        {
            switch (status)
            {
                case BeaconTestStatus.NotRun:
                    return ResultCode.Unknown;
                case BeaconTestStatus.Blocked:
                    return ResultCode.Unknown;
                case BeaconTestStatus.Passed:
                    return ResultCode.Pass;
                case BeaconTestStatus.PassedWithIssues:
                    return ResultCode.Unknown;
                case BeaconTestStatus.Failed:
                    return ResultCode.Fail;
                default:
                    return ResultCode.Unknown;
            }
        }
    }

    class BeaconTestSuite
    {
        public string Name;
        public IEnumerable<BeaconTestCase> Tests;

        /// <summary>
        /// Tests holds the array passed in, so a suite built with no tests enumerates as empty
        /// rather than null.
        /// </summary>
        public BeaconTestSuite(string name, params BeaconTestCase[] tests)
        {
            this.Name = name;
            this.Tests = tests;
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Returns default(TValue), null for reference types, when the dictionary is null or lacks
        /// the key, letting callers test for null instead of catching KeyNotFoundException.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(Dictionary<TKey, TValue> dict, TKey key)
        {
            if (dict == null) return default(TValue);
            if (!dict.TryGetValue(key, out var value)) return default(TValue);
            return value;
        }
    }

    /// <summary>
    /// NotRun is the first member, so it is the default value of an uninitialised BeaconTestStatus.
    /// </summary>
    public enum BeaconTestStatus
    {
        NotRun,
        Blocked,
        Passed,
        PassedWithIssues,
        Failed
    }
}
