/*
 * Runs TestDriver.Main end to end against this test assembly itself, whose sample TestBase
 * subclasses below are the classes it finds and runs. RunMain clears Logger.LogFile, empties
 * standard input and captures console output around each call, then gives the captured text back.
 * Each fact checks that text for expected log lines, either in a set order through AssertInOrder
 * or simply by presence. The sample classes cover run order by Val, unmarked methods, an indirect
 * subclass, options handed over through CmdlineArgs, exceptions in a test and in setup, and a
 * class with no tests.
 */
using System;
using System.IO;
using Valnetra.Log;
using Xunit;

namespace Valnetra.Test.Tests
{
    /// <summary>
    /// Methods are declared out of Val order, so a run in declaration order would break the ordered
    /// check. Each one returns a different TestResult, so every log label is checked once.
    /// </summary>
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

        // Public and returning TestResult, but not marked, so never run.
        public TestResult NotATest()
        {
            return TestResult.PASS;
        }

        [TestCleanup]
        public void Teardown()
        {
        }
    }

    // Its direct base is not TestBase, so it is never run.
    public class DerivedTests : OrderedTests
    {
    }

    /// <summary>
    /// Passes only if the driver stored "name" as "value" and "flag" with a null value, as
    /// /name:value and /flag give in HandsEveryOptionToTheTestClass.
    /// </summary>
    public class OptionTests : TestBase
    {
        [TestMethod]
        public TestResult ReadsOptions()
        {
            string name;
            string flag;
            // TryGetValue is checked before each value, so a missing key fails the test rather
            // than being taken for a stored null.
            return CmdlineArgs.TryGetValue("name", out name) && name == "value"
                && CmdlineArgs.TryGetValue("flag", out flag) && flag == null
                ? TestResult.PASS : TestResult.FAIL;
        }
    }

    public class ThrowingTests : TestBase
    {
        [TestMethod(Val = 1)]
        public TestResult Throws()
        {
            // The braces in the message show that exception text reaches the log without going
            // through string.Format, which Logger skips when there are no args.
            throw new InvalidOperationException("boom {x}");
        }

        [TestMethod(Val = 2)]
        public TestResult RunsAfter()
        {
            return TestResult.PASS;
        }

        [TestCleanup]
        public void Teardown()
        {
        }
    }

    /// <summary>
    /// A failing setup is expected to stop the whole class, so neither its test nor its cleanup
    /// runs.
    /// </summary>
    public class BrokenSetupTests : TestBase
    {
        [TestInitialize]
        public void Setup()
        {
            throw new InvalidOperationException("setup failed");
        }

        [TestMethod]
        public TestResult NeverRuns()
        {
            return TestResult.PASS;
        }

        [TestCleanup]
        public void Teardown()
        {
        }
    }

    /// <summary>
    /// It has a setup but no marked test, so the driver is expected to warn and skip it before
    /// initializing.
    /// </summary>
    public class NoTestsTests : TestBase
    {
        [TestInitialize]
        public void Setup()
        {
        }
    }

    // Every test that calls TestDriver.Main stays in this class: Logger and Console are static.
    public class DriverTests
    {
        /// <summary>
        /// Path of this test assembly, passed as /dll so the driver loads the sample classes above.
        /// </summary>
        private static readonly string TestDll = typeof(DriverTests).Assembly.Location;

        /// <summary>
        /// Logger writes through Console.WriteLine, so the returned text holds every logged line
        /// from the run.
        /// </summary>
        private static string RunMain(params string[] args)
        {
            // As in a new process, nothing is logged to a file before Run names it, and Pause
            // finds no key to wait for.
            Logger.LogFile = null;
            Console.SetIn(new StringReader(""));
            // Kept so the real writer is restored in finally even when Main throws. Otherwise
            // later facts would write into a stale StringWriter.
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

        /// <summary>
        /// Each line must be found after the end of the previous match, so order is enforced while
        /// other lines may sit between. For example, with output "ab" and lines "b", "a": "b" is
        /// found at 1, so at becomes 2, and then "a" is not found from 2 and the assert fails.
        /// </summary>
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

            // WARN is logged at WARNING level as [WARNING] and FAIL at ERROR level. BLOCK and SKIP
            // are logged at WARNING level as [BLOCKED] and [SKIPPED].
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
            // GetTempFileName creates an empty file, so the log is appended to nothing.
            string logFile = Path.GetTempFileName();
            try
            {
                string output = RunMain("/dll:" + TestDll, "/class:OrderedTests", "/log:" + logFile);

                string log = File.ReadAllText(logFile);
                Assert.Contains("[INFO] End test: First Test result: [PASS]", log);
                // xUnit's StartsWith takes the expected start first, so the console output must
                // begin with the whole file text.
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
            // Without /log the log is expected in the working directory under the assembly's
            // simple name with no extension. The file is deleted first so that no earlier run's
            // text is read.
            File.Delete("TestDriver.Tests");

            RunMain("/dll:" + TestDll, "/class:OrderedTests");

            string log = File.ReadAllText("TestDriver.Tests");
            File.Delete("TestDriver.Tests");
            Assert.Contains("[INFO] Cleanup OrderedTests", log);
        }

        [Fact]
        public void PicksClassesByNameOrElseEveryDirectTestBaseClass()
        {
            // Names are expected to match regardless of case, with the empty entry from ",,"
            // ignored. DerivedTests is not run even when named.
            string named = RunMain("/dll:" + TestDll, "/class:orderedTESTS,,derivedtests,optiontests");

            Assert.Contains("Invoking Constructor for OrderedTests", named);
            Assert.Contains("Invoking Constructor for OptionTests", named);
            Assert.DoesNotContain("DerivedTests", named);
            Assert.DoesNotContain("ThrowingTests", named);

            // With no /class, every class deriving directly from TestBase is expected to run.
            string all = RunMain("/dll:" + TestDll);

            foreach (string name in new[] { "OrderedTests", "OptionTests", "ThrowingTests", "BrokenSetupTests", "NoTestsTests" })
            {
                Assert.Contains("Invoking Constructor for " + name, all);
            }
            Assert.DoesNotContain("DerivedTests", all);
        }

        [Fact]
        public void PicksOnlyMarkedMethodsByName()
        {
            // NotATest is named but lacks [TestMethod], so only Second runs. Method names also
            // match regardless of case.
            string output = RunMain("/dll:" + TestDll, "/class:OrderedTests", "/method:SECOND,notatest");

            Assert.Contains("[INFO] Begin test: Second", output);
            Assert.DoesNotContain("Begin test: First", output);
            Assert.DoesNotContain("NotATest", output);
        }

        [Fact]
        public void HandsEveryOptionToTheTestClass()
        {
            string output = RunMain("/dll:" + TestDll, "/class:OptionTests", "/name:value", "/flag");

            Assert.Contains("[INFO] End test: ReadsOptions Test result: [PASS]", output);
        }

        [Fact]
        public void BadArgumentsOrAMissingAssemblyRunNothing()
        {
            // The first set lacks /dll, and the second has an argument without a leading slash.
            // Each should print usage and construct no class.
            foreach (string[] args in new[] { new[] { "/class:OrderedTests" }, new[] { "/dll:" + TestDll, "OrderedTests" } })
            {
                string usage = RunMain(args);
                Assert.Contains("[ERROR] Usage: TestDriver /dll:dllpath", usage);
                Assert.DoesNotContain("Invoking", usage);
            }

            // A path expected not to exist in the temp folder, so loading fails before any class
            // is touched.
            string missing = RunMain("/dll:" + Path.Combine(Path.GetTempPath(), "NoSuchTests.dll"));

            Assert.Contains("[ERROR] Exception loading log and assembly:", missing);
            Assert.DoesNotContain("Invoking", missing);
        }

        [Fact]
        public void ErrorsInATestClassAreLoggedAndTheRunGoesOn()
        {
            // Three failing or empty classes in one run show that the trouble in one does not stop
            // the next.
            string output = RunMain("/dll:" + TestDll, "/class:ThrowingTests,BrokenSetupTests,NoTestsTests");

            AssertInOrder(output,
                "[ERROR] Throws:",
                "[ERROR] Inner exception : System.InvalidOperationException: boom {x}",
                "[INFO] End test: RunsAfter Test result: [PASS]",
                "[INFO] Cleanup ThrowingTests");
            Assert.Contains("[ERROR] Error occured for  class BrokenSetupTests:", output);
            Assert.DoesNotContain("NeverRuns", output);
            Assert.DoesNotContain("Cleanup BrokenSetupTests", output);
            // Reported instead of running setup, as the next assert confirms.
            Assert.Contains("[WARNING] NoTestsTests does not own any [TestMethod] Attribute.", output);
            Assert.DoesNotContain("Initializing NoTestsTests", output);
        }
    }
}
