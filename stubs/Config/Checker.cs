// Stand-in for the host program's contract assembly (Config), which can't be had here: only the
// members that the beacon checker plug-in uses.
using System.Collections.Generic;

namespace Config
{
    public interface IChecker
    {
        List<TestInfo> GetTestsInfo();

        TestResult RunTest(string testName);
    }

    public class TestInfo
    {
        public string Name { get; set; }
        public string Suite { get; set; }
        public int PercentOfTotalTime { get; set; }
    }

    public class TestResult
    {
        public string Message { get; set; }
        public ResultCode Code { get; set; }
    }

    public enum ResultCode
    {
        Pass,
        Fail,
        Unknown
    }
}
