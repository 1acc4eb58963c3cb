/*
 * Runs test classes from an assembly named on the command line, using reflection. Main turns the
 * arguments into an option dictionary. Run loads the assembly and picks exported types whose
 * direct base type is named TestBase. It creates each one, hands it the whole dictionary through
 * its CmdlineArgs property and passes it to Invoke. Invoke selects and orders the methods marked
 * with TestMethodAttribute, calls the TestInitializeAttribute member, runs each test and logs its
 * TestResult, then calls the TestCleanupAttribute member in a finally block. Failures are logged
 * per test and per class, so later tests and classes still run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Valnetra.Log;

namespace Valnetra.Test
{
    class TestDriver
    {
        /// <summary>
        /// Compared with ordinal equality against BaseType.Name, the simple name without namespace.
        /// Only classes deriving directly from a type of this name are picked; a class two levels
        /// below it is not.
        /// </summary>
        public const string TestCaseClassName = "TestBase";
        /// <summary>
        /// Logged when an argument lacks a leading '/' or '-', or when no dll option is given;
        /// options may start with either character.
        /// </summary>
        private static string _help = "Usage: TestDriver /dll:dllpath [/log:logfilename]  [/class: class name] [/method:test case/method name] [/failoncleanup:true/false]";
        /// <summary>
        /// Option keys are looked up case-sensitively, so /Class:X is not found under this key.
        /// </summary>
        private const string TESTCLASS = "class";
        private const string TESTMETHOD = "method";

        /// <summary>
        /// testClass and testCase are comma-separated name lists or null. parameters is the full
        /// option dictionary, dll and log entries included, and is given to every test instance as
        /// it is. A failed load logs and returns before the log file is assigned.
        /// </summary>
        private static void Run(string dllName, string logFileName, string testClass, string testCase, Dictionary<string, string> parameters)
        {
            Assembly asmb = null;

            try
            {
                //1) Load dll file  
                asmb = Assembly.LoadFrom(dllName);
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception loading log and assembly: {0}", ex);
                return;
            }

            //2) Assigned logfile
            if (logFileName == null)
            {
                // With no /log option the log file is the assembly's simple name, the text before
                // the first comma of FullName: a FullName starting "MyTests, Version=..." gives
                // "MyTests".
                string assemblyName = asmb.FullName;
                int cIndex = assemblyName.IndexOf(',');
                logFileName = assemblyName.Substring(0, cIndex);
            }
            Logger.LogFile = logFileName;

            //3) Get all types 
            Type[] types = asmb.GetExportedTypes();


            //4) Find class that accords with the class/case
            string[] classes = SplitString(testClass);
            List<Type> testClasses = new List<Type>();
            // A type is added once per matching name, compared case-insensitively against its Name
            // without namespace. So /class:Foo,foo runs Foo twice, and same-named types in
            // different namespaces both run.
            if (classes.Length > 0)
            {
                foreach (Type type in types)
                {
                    for (int i = 0; i < classes.Length; i++)
                    {
                        if ((string.Compare(classes[i], type.Name, true) == 0)
                            && (TestCaseClassName.Equals(type.BaseType.Name)))
                        {
                            testClasses.Add(type);
                        }

                    }
                }
            }
            else
            {
                // Without /class, every exported type whose direct base is named TestBase is run,
                // in the order GetExportedTypes returns them.
                foreach (Type type in types)
                {
                    if (type.BaseType != null && TestCaseClassName == type.BaseType.Name)
                    {

                        testClasses.Add(type);
                    }
                }
            }

            
            object obj;
            foreach (var item in testClasses)
            {
                try
                {
                    //5) Invoke constructor
                    obj = null;
                    Logger.LogDebug(string.Format("Invoking Constructor for {0}", item.Name));
                    // CreateInstance with no arguments needs a public parameterless constructor,
                    // and the CmdlineArgs property must exist for the next step. Any failure from
                    // here on is caught per class, so the next class still runs.
                    obj = item.InvokeMember(null, BindingFlags.CreateInstance, null, null, null);

                    //6) Set command line parameters
                    item.InvokeMember("CmdlineArgs", BindingFlags.SetProperty, null, obj, new object[] { parameters });

                    //7) Invoke test_methods
                    Logger.LogDebug(string.Format("Invoking Testmethods for {0}", item.Name));
                    // An exception from the class's initialize member comes out of Invoke and
                    // lands in the catch below.
                    Invoke(item, obj, testCase);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error occured for  class {0}:{1}", item.Name, ex);
                }
            }

        }

        /// <summary>
        /// Null yields an empty array, which callers read as no filter. Empty entries are dropped,
        /// so "A,,B" gives A and B, and "," gives an empty array and therefore no filter.
        /// </summary>
        private static string[] SplitString(string cmdlineString)
        {
            string[] retValue = new string[0];
            if (cmdlineString != null)
            {
                retValue = cmdlineString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return retValue;
        }

        /// <summary>
        /// Each argument becomes one entry, split at the first colon only. "/dll:C:\x.dll" gives
        /// key "dll" with value "C:\x.dll", and "/verbose" gives key "verbose" with value null.
        /// Parsing stops at the first argument not starting with '/' or '-' and sets error; entries
        /// added before it remain.
        /// </summary>
        private static void ProcessCmdlineArgs(string[] args, out bool error, out Dictionary<string, string> retValue)
        {

            retValue = new Dictionary<string, string>();

            error = false;

            string option = null;
            string value = null;

            foreach (var arg in args)
            {
                // error describes only the current argument; because the loop breaks on a bad one,
                // it ends true only when such an argument stopped the loop.
                error = false;
                if (arg[0] == '/' || arg[0] == '-')
                {
                    int n = arg.IndexOfAny(new char[] { ':' });
                    // n cannot be 0 because position 0 holds the prefix; -1 means no colon, so the
                    // whole rest becomes the key.
                    if (n < 1)
                    {
                        option = arg.Substring(1, arg.Length - 1);
                        value = null;
                    }
                    else
                    {
                        option = arg.Substring(1, n - 1);
                        value = arg.Substring(n + 1);
                    }

                }
                else
                {
                    error = true;
                    break;
                }
                // Add throws on a repeated key, so giving the same option twice ends Main through
                // its outer catch, which writes the exception to the console.
                retValue.Add(option, value);


            }
        }

        /// <summary>
        /// Calls only the first public member carrying TestCleanupAttribute in GetMembers order, by
        /// name and with no arguments. Unlike Initialize, it catches its own exceptions and logs
        /// only their message, so a cleanup failure does not reach Run.
        /// </summary>
        private static void Cleanup(Type type, object instance)
        {
            try
            {
                MemberInfo[] members = type.GetMembers();

                Type attributeType = typeof(TestCleanupAttribute);
                List<MemberInfo> testCleanups = new List<MemberInfo>();
                object[] attributes;

                foreach (var mi in members)
                {
                    attributes = mi.GetCustomAttributes(attributeType, true);
                    if (attributes.Length > 0)
                    {
                        testCleanups.Add(mi);
                    }
                }

                if (testCleanups.Count > 0)
                {
                    MemberInfo testCleanup = testCleanups[0];
                    Logger.LogInfo(string.Format("Cleanup {0}", type.Name));
                    type.InvokeMember(testCleanup.Name, BindingFlags.InvokeMethod, null, instance, new object[] { });
                }
                else
                {
                    Logger.LogWarning("[{0}] does not own any [TestCleanup] Attribute.", type.Name);
                }


            }
            catch (Exception ex)
            {
                Logger.LogError("Cleanup Exception {0}:{1}", type.Name, ex.Message);
            }
        }

        /// <summary>
        /// Uses the same lookup as Cleanup but with TestInitializeAttribute and no catch. Invoke
        /// calls it before its try block, so an exception here skips cleanup for that class and is
        /// logged by Run.
        /// </summary>
        private static void Initialize(Type type, object instance)
        {
            MemberInfo[] members = type.GetMembers();

            Type attributeType = typeof(TestInitializeAttribute);
            List<MemberInfo> testInitializes = new List<MemberInfo>();
            object[] attributes;

            foreach (var mi in members)
            {
                attributes = mi.GetCustomAttributes(attributeType, true);
                if (attributes.Length > 0)
                {
                    testInitializes.Add(mi);
                }
            }

            if (testInitializes.Count > 0)
            {
                MemberInfo testInitialize = testInitializes[0];
                Logger.LogInfo(string.Format("Initializing {0}", type.Name));
                type.InvokeMember(testInitialize.Name, BindingFlags.InvokeMethod, null, instance, new object[] { });
            }
            else
            {
                Logger.LogWarning("{0} does not own any [TestInitialize] Attribute.", type.Name);
            }
        }

        /// <summary>
        /// testName filters by comma-separated method names, case-insensitively; a named method
        /// without TestMethodAttribute is ignored. Only public methods from GetMethods are
        /// considered, inherited ones included.
        /// </summary>
        private static void Invoke(Type type, object instance, string testName)
        {
            MethodInfo[] methodInfos = type.GetMethods();


            List<MethodInfo> testMethodList = new List<MethodInfo>();
            Type attributeType = typeof(TestMethodAttribute);
            string[] candidates = SplitString(testName);
            int candL = candidates.Length;
            object[] attributes;

            foreach (var mi in methodInfos)
            {
                if (candL > 0)
                {
                    for (int i = 0; i < candL; i++)
                    {
                        if (string.Compare(candidates[i], mi.Name, true) == 0)
                        {
                            attributes = mi.GetCustomAttributes(attributeType, true);
                            if (attributes.Length > 0)
                            {
                                testMethodList.Add(mi);
                            }
                        }
                    }
                }
                else
                {
                    attributes = mi.GetCustomAttributes(attributeType, true);
                    if (attributes.Length > 0)
                    {
                        testMethodList.Add(mi);
                    }
                }
            }

            // Tests run in ascending order of the attribute's Val. List.Sort is not stable, so
            // tests with equal Val have no fixed order. A name listed twice in /method makes that
            // test run twice.
            testMethodList.Sort((m1, m2) =>
                {
                    return ((TestMethodAttribute)(m1.GetCustomAttributes(attributeType, true)[0])).Val
                        .CompareTo(
                        ((TestMethodAttribute)(m2.GetCustomAttributes(attributeType, true)[0])).Val
                        );
                }

                );

            var testMethods = testMethodList.ToArray();

                
            // With nothing selected, return before Initialize, so neither the initialize nor the
            // cleanup member is called.
            if (testMethods.Length == 0)
            {
                Logger.LogWarning("{0} does not own any [TestMethod] Attribute.", type.Name);
                return;
            }

            Initialize(type, instance);

            
            TestResult result;
            try
            {
                foreach (var item in testMethods)
                {
                    result = TestResult.FAIL;
                    try
                    {
                        Logger.LogInfo("Begin test: {0}", item.Name);
                        // The test must return TestResult; any other return value makes the cast
                        // throw into the catch below. Exceptions thrown by the test arrive wrapped
                        // in TargetInvocationException, so the real cause is in InnerException,
                        // which the catch logs.
                        result = (TestResult)type.InvokeMember(item.Name, BindingFlags.InvokeMethod, null, instance, new object[] { });

                        if (result == TestResult.PASS)
                        {
                            Logger.LogInfo("End test: {0} Test result: [PASS]", item.Name);
                        }
                        else if (result == TestResult.WARN)
                        {
                            Logger.LogWarning("End test: {0} Test result: [WARNING]", item.Name);
                        }
                        else if (result == TestResult.BLOCK)
                        {
                            Logger.LogWarning("End test: {0} Test result: [BLOCKED]", item.Name);
                        }
                        else if (result == TestResult.SKIP)
                        {
                            Logger.LogWarning("End test: {0} Test result: [SKIPPED]", item.Name);
                        }
                        else if (result == TestResult.FAIL)
                        {
                            Logger.LogError("End test: {0} Test result: [FAIL]", item.Name);
                        }
                        else
                        {
                            // Reached for a value that none of the branches above names.
                            Logger.LogError("End test: {0}", item.Name);
                        }


                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(item.Name + ":" + ex.Message);
                        Logger.LogError("Inner exception : " + ex.InnerException);
                        Logger.LogInfo("Stop test Fail");
                    }

                }
            }
            finally
            {
                // Cleanup runs once after all selected tests, whatever their results.
                Cleanup(type, instance);
            }

        }


        /// <summary>
        /// Only dll is required; log, class and method stay null when absent. Errors inside Run go
        /// to the logger, while parse failures such as a repeated option reach the outer catch and
        /// go to the console.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                bool error = false;
                Dictionary<string, string> checkedArgs;
                ProcessCmdlineArgs(args, out error, out checkedArgs);

                if (error)
                {
                    Logger.LogError("{0}", _help);
                    return;
                }

                string dllFile = null;
                string logName = null;
                string testmethod = null;
                string testclass = null;


                // A bare /dll with no colon counts as set with a null path; LoadFrom then fails in
                // Run and the failure is logged.
                bool isDllSet = checkedArgs.TryGetValue("dll", out dllFile);

                if (!isDllSet)
                {
                    Logger.LogError("{0}", _help);
                    return;
                }

                checkedArgs.TryGetValue("log", out logName);
                checkedArgs.TryGetValue(TESTMETHOD, out testmethod);
                checkedArgs.TryGetValue(TESTCLASS, out testclass);

                try
                {
                    Run(dllFile, logName, testclass, testmethod, checkedArgs);
                }
                catch (Exception ex)
                {
                    Logger.LogError("{0}", ex);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            Pause();
        }


        /// <summary>
        /// Calls to Pause are removed at compile time unless DEBUG is defined, so other builds exit
        /// without waiting. In DEBUG builds, Console.Read blocks until input arrives.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        static void Pause()
        {
            Console.Write("Press any key to exit ...");
            Console.Read();
        }
    }
}
