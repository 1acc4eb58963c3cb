/*
 * Sample tests share a three-item list that Setup fills and Teardown empties, and each test
 * reports PASS, FAIL, WARN, BLOCK or SKIP as its return value.
 */
using System.Collections.Generic;
using Valnetra.Test;

namespace Valnetra.Samples
{
    public class SampleTests : TestBase
    {
        private List<int> _items;

        [TestInitialize]
        public void Setup()
        {
            _items = new List<int> { 1, 2, 3 };
        }

        // Reads the expected sum from the /sum: option; without it the test is blocked.
        [TestMethod(Val = 3)]
        public TestResult SumMatchesOption()
        {
            string expected;
            if (!CmdlineArgs.TryGetValue("sum", out expected))
            {
                return TestResult.BLOCK;
            }
            int sum = 0;
            foreach (int item in _items)
            {
                sum += item;
            }
            // The items 1, 2 and 3 sum to 6, so an expected value of "6" passes; the values are
            // compared as text, so "06" fails.
            return sum.ToString() == expected ? TestResult.PASS : TestResult.FAIL;
        }

        // A short list is allowed, but worth a warning.
        [TestMethod(Val = 1)]
        public TestResult ListIsLong()
        {
            // Three items fall short of ten, so with the list as Setup builds it this returns
            // WARN.
            return _items.Count >= 10 ? TestResult.PASS : TestResult.WARN;
        }

        [TestMethod(Val = 2)]
        public TestResult NotWrittenYet()
        {
            return TestResult.SKIP;
        }

        [TestCleanup]
        public void Teardown()
        {
            _items.Clear();
        }
    }
}
