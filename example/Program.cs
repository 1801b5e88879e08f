// Does the host program's part: stores the beacon addresses given on the command line where the
// plug-in reads them, loads the plug-in as an IChecker, runs each check it lists and prints it.
using System;
using BeaconChecker;
using Config;
using Microsoft.Win32;

namespace Example
{
    static class Program
    {
        private const string AccountKeyName = "SOFTWARE\\Citrix\\Receiver\\SR\\Store\\example";

        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Registry.CurrentUser.DeleteSubKeyTree(AccountKeyName, false);
                using (var usageKey = Registry.CurrentUser.CreateSubKey(AccountKeyName + "\\Beacons\\Internal"))
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        using (var typeKey = usageKey.CreateSubKey("Addr" + i))
                        {
                            typeKey.SetValue("Address", args[i]);
                        }
                    }
                }
            }

            IChecker checker = new BeaconCheckerPlugin();
            foreach (var info in checker.GetTestsInfo())
            {
                var result = checker.RunTest(info.Name);
                Console.WriteLine("{0} | {1} | {2}% | {3} | {4}", info.Suite, info.Name, info.PercentOfTotalTime, result.Code, result.Message);
            }
            // Ending here skips Mono's abort of thread-pool threads at shutdown, which can crash the
            // runtime while it handles a connection that a server has just closed.
            Environment.Exit(0);
        }
    }
}
