using System;
using System.IO;
using Valnetra.Log;
using Valnetra.Test;
using Xunit;

namespace Valnetra.Test.Tests
{
    public class OrderedTests : TestBase
    {
        [TestInitialize]
        public void Setup()
        {
        }

        [TestMethod(Val = 3)]
        public TestResult Third()
        {
            return TestResult.FAIL;
        }

        [TestMethod(Val = 1)]
        public TestResult First()
        {
            return TestResult.PASS;
        }

        [TestMethod(Val = 2)]
        public TestResult Second()
        {
            return TestResult.WARN;
        }

        [TestMethod(Val = 5)]
        public TestResult Fifth()
        {
            return TestResult.SKIP;
        }

        [TestMethod(Val = 4)]
        public TestResult Fourth()
        {
            return TestResult.BLOCK;
        }

        [TestCleanup]
        public void Teardown()
        {
        }
    }

    // Every test that calls TestDriver.Main stays in this class: Logger and Console are static.
    public class DriverTests
    {
        private static readonly string TestDll = typeof(DriverTests).Assembly.Location;

        private static string RunMain(params string[] args)
        {
            // As in a new process, nothing is logged to a file before Run names it, and Pause
            // finds no key to wait for.
            Logger.LogFile = null;
            Console.SetIn(new StringReader(""));
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                TestDriver.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static void AssertInOrder(string output, params string[] lines)
        {
            int at = 0;
            foreach (string line in lines)
            {
                int found = output.IndexOf(line, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "Missing in order: " + line + Environment.NewLine + output);
                at = found + line.Length;
            }
        }

        [Fact]
        public void RunsTestMethodsInValOrderBetweenInitializeAndCleanup()
        {
            string output = RunMain("/dll:" + TestDll, "/class:OrderedTests");

            AssertInOrder(output,
                "[INFO] Initializing OrderedTests",
                "[INFO] Begin test: First",
                "[INFO] End test: First Test result: [PASS]",
                "[INFO] Begin test: Second",
                "[WARNING] End test: Second Test result: [WARNING]",
                "[INFO] Begin test: Third",
                "[ERROR] End test: Third Test result: [FAIL]",
                "[WARNING] End test: Fourth Test result: [BLOCKED]",
                "[WARNING] End test: Fifth Test result: [SKIPPED]",
                "[INFO] Cleanup OrderedTests");
        }

        [Fact]
        public void WritesTheConsoleLinesToTheFileNamedByLog()
        {
            string logFile = Path.GetTempFileName();
            try
            {
                string output = RunMain("/dll:" + TestDll, "/class:OrderedTests", "/log:" + logFile);

                string log = File.ReadAllText(logFile);
                Assert.Contains("[INFO] End test: First Test result: [PASS]", log);
                Assert.StartsWith(log, output);
            }
            finally
            {
                File.Delete(logFile);
            }
        }

        [Fact]
        public void WritesTheLogToTheAssemblysSimpleNameWithoutLog()
        {
            File.Delete("TestDriver.Tests");

            RunMain("/dll:" + TestDll, "/class:OrderedTests");

            string log = File.ReadAllText("TestDriver.Tests");
            File.Delete("TestDriver.Tests");
            Assert.Contains("[INFO] Cleanup OrderedTests", log);
        }
    }
}
