/*
 * Source links, mocks, stubs and test runners: each task run as MSBuild runs it, with the
 * stand-in tools of stubs/generators, then the rules the jobs rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xunit;
using elteNo.AutoMock;
using elteNo.Stubs;
using HalwayiCore;
using HalwayiCore.Code.Types;
using HalwayiCore.Parsers;
using HalwayiCore.Parsers.Utils;

namespace elteNo.Tests
{
    /// <summary>
    /// Each test writes its C sources, headers and scripts under a folder from TestDir.Create. It
    /// then runs one task with a FakeBuildEngine and reads back the files the task wrote and the
    /// errors and messages it logged.
    /// </summary>
    public class CodegenTests
    {
        /// <summary>
        /// Creates any missing parent folders first, because names such as "src/calc.c" carry
        /// subfolders, then overwrites any existing file. Returns the combined path, which the
        /// tests compare with the paths the tasks report.
        /// </summary>
        private static string write(string dir, string name, string text)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Climbs from the test binaries' folder until an ancestor holds stubs/generators, so the
        /// generator scripts are found wherever the build puts its output. If no ancestor holds it,
        /// GetDirectoryName ends at null and Path.Combine throws, failing the test before any task
        /// runs.
        /// </summary>
        private static string generators()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "generators")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "generators");
        }

        /// <summary>
        /// The mock test's header has three function-like macros, the second continued onto the
        /// next line by a backslash-newline, and two prototypes. uart_init is the one that the
        /// RawMetadata set by mockable ignores.
        /// </summary>
        private const string uart_h = "#define uart_is_ready() (UART_STATUS & 1)\n#define uart_put(c) \\\n  uart_write_byte(c)\n" +
            "#define uart_init() uart_setup(9600)\nint uart_read(int port);\nvoid uart_write_byte(int c);\n";

        /// <summary>
        /// RawMetadata stays "--ignore=uart_init" for every item while Metadata varies. The mock
        /// test expects a change of Metadata alone to rebuild the mock and its --ignore to take
        /// effect, and expects uart_init absent from the first mock, so the RawMetadata option
        /// applies too.
        /// </summary>
        private static ITaskItem mockable(string name, string metadata)
        {
            TaskItem item = new TaskItem(name);
            item.SetMetadata("RawMetadata", "--ignore=uart_init");
            item.SetMetadata("Metadata", metadata);
            return item;
        }

        /// <summary>
        /// Builds the mock task for a test folder: the test file sits in dir, headers are looked up
        /// in dir/inc, and mocks go to dir/out with the mock_ prefix, with at most three tool runs
        /// at once. The engine comes from the caller so it can read what this one run logged.
        /// </summary>
        private static CreateMocksInParallelTask mocks_task(FakeBuildEngine engine, string dir, string tool, int timeout, params ITaskItem[] files)
        {
            return new CreateMocksInParallelTask {
                BuildEngine = engine, TestFile = Path.Combine(dir, "test_uart.c"), Paths = new[] { Path.Combine(dir, "inc") },
                ToolPath = tool, OutputPath = Path.Combine(dir, "out"), TimeoutPeriod = timeout,
                MaximumParallelExecutions = 3, MockableFiles = files, MockPrefix = "mock_" };
        }

        [Fact]
        public void FindSourceLinksTask_follows_the_sources_of_the_included_headers()
        {
            string dir = TestDir.Create();
            // calc.c pulls in math_utils.h and CException.h, so math_utils.c and CException.c can
            // only be reached by following calc.c itself, not the test's own includes.
            write(dir, "src/calc.c", "#include \"calc.h\"\n#include \"math_utils.h\"\n#include \"CException.h\"\n");
            // math_utils.c includes calc.h back, a cycle, yet calc.c is expected once among the
            // links; the angle include <stdint.h> adds nothing.
            write(dir, "src/math_utils.c", "#include \"math_utils.h\"\n#include \"calc.h\"\n#include <stdint.h>\n");
            write(dir, "src/CException.c", "#include \"CException.h\"\n");
            // uart.c is present, but uart.h is marked // --ignore in the test text, so uart.c must
            // not show up among the links.
            write(dir, "src/uart.c", "#include \"uart.h\"\n");
            FindIncludedFilesTask includes = new FindIncludedFilesTask { BuildEngine = new FakeBuildEngine(),
                FileContents = "#include \"calc.h\"\n#include \"uart.h\" // --ignore\n#include \"unity.h\"\n" };
            Assert.True(includes.Execute());

            FindSourceLinksTask task = new FindSourceLinksTask { BuildEngine = new FakeBuildEngine(),
                IncludedFiles = includes.DetectedFiles, IncludePaths = new[] { Path.Combine(dir, "inc"), Path.Combine(dir, "src") } };

            Assert.True(task.Execute());
            // calc.c comes first, as the test includes it, then math_utils.c and CException.c in
            // the order calc.c includes their headers. unity.h has no source anywhere and leaves
            // no link, and the CException flag is expected set.
            Assert.Equal(new[] { "calc.c", "math_utils.c", "CException.c" }, task.FoundLinks.Select(Path.GetFileName));
            Assert.True(task.ContainsCExceptionDependency);
        }

        [Fact]
        public void SourceLinkFinder_takes_the_first_path_holding_a_source_and_hands_back_the_unresolved()
        {
            string dir = TestDir.Create();
            // Both a and b hold calc.c, and the one in a, on the first path, is the expected link.
            // Its include "lib/util.h" keeps its subfolder and is found only as b/lib/util.c.
            string first = write(dir, "a/calc.c", "#include \"lib/util.h\"\n");
            // b/calc.c includes missing.h, yet missing.h is not expected among the unresolved, so
            // this shadowed copy is never read.
            write(dir, "b/calc.c", "#include \"missing.h\"\n");
            // util.c includes calc.h, already linked, and <stdio.h>, which has no stdio.c on
            // either path and is the one unresolved name expected.
            string util = write(dir, "b/lib/util.c", "#include \"calc.h\"\n#include <stdio.h>\n");
            SourceLinkFinder finder = new SourceLinkFinder(new SystemWrapper.IO.FileWrap(), new CFileParser(new OptionParser()));
            List<string> unresolved;

            // The text asks for calc.h twice, once quoted and once in angle brackets; only one
            // calc.c is expected among the links, and the unresolved list holds bare header names.
            List<string> links = finder.FindLinks("#include \"calc.h\"\n#include <calc.h>\n", new List<string> { Path.Combine(dir, "a"), Path.Combine(dir, "b") }, out unresolved);

            Assert.Equal(new[] { first, util }, links);
            Assert.Equal(new[] { "stdio.h" }, unresolved);
        }

        [Fact]
        public void CreateMocksInParallelTask_writes_the_mock_once_and_again_when_its_metadata_or_tool_changes()
        {
            string dir = TestDir.Create();
            write(dir, "inc/uart.h", uart_h);
            // This is the mock generator script, whose write time counts in the up-to-date checks
            // below.
            string tool = Path.Combine(generators(), "mock_generator.rb");
            string header = Path.Combine(dir, "out", "mock_uart.h");
            FakeBuildEngine engine = new FakeBuildEngine();

            // On the first run no mock exists yet, so both mock_uart.h and mock_uart.c must be
            // written with no error logged.
            Assert.True(mocks_task(engine, dir, tool, 20000, mockable("uart.h", "--mock_path=somewhere")).Execute());
            string mock = File.ReadAllText(header);
            // uart_is_ready() gets an int return and a (void) list, uart_put(c) a void return and
            // an int c, each built from its macro; uart_init is gone through the RawMetadata
            // ignore.
            Assert.Contains("int uart_is_ready(void);", mock);
            Assert.Contains("void uart_put(int c);", mock);
            Assert.DoesNotContain("uart_init", mock);
            // The prototype uart_read(int port) gains an expectation taking its parameter followed
            // by cmock_to_return for the value to hand back.
            Assert.Contains("void uart_read_ExpectAndReturn(int port, int cmock_to_return);", mock);
            Assert.True(File.Exists(Path.Combine(dir, "out", "mock_uart.c")));
            Assert.Empty(engine.Errors);

            // The second run has unchanged inputs, so a message starting "Mock is up-to-date" is
            // expected and the header's write time must not move.
            DateTime written = File.GetLastWriteTimeUtc(header);
            engine = new FakeBuildEngine();
            Assert.True(mocks_task(engine, dir, tool, 20000, mockable("uart.h", "--mock_path=somewhere")).Execute());
            Assert.Contains(engine.Messages, m => m.StartsWith("Mock is up-to-date"));
            Assert.Equal(written, File.GetLastWriteTimeUtc(header));

            // the tool is newer than the header and its mock
            File.SetLastWriteTime(Path.Combine(dir, "inc", "uart.h"), new DateTime(2000, 1, 1));
            // The mock stays a day newer than the header, so only the generator's untouched,
            // present-day write time can make it stale, and the run must not report it up to date.
            File.SetLastWriteTime(header, new DateTime(2000, 1, 2));
            engine = new FakeBuildEngine();
            Assert.True(mocks_task(engine, dir, tool, 20000, mockable("uart.h", "--mock_path=somewhere")).Execute());
            Assert.DoesNotContain(engine.Messages, m => m.StartsWith("Mock is up-to-date"));

            engine = new FakeBuildEngine();
            // Only Metadata changes here, with file times as the last run left them; the mock must
            // still be rebuilt, and the new --ignore=uart_read must take uart_read out of it.
            Assert.True(mocks_task(engine, dir, tool, 20000, mockable("uart.h", "--ignore=uart_read --mock_path=")).Execute());
            Assert.DoesNotContain(engine.Messages, m => m.StartsWith("Mock is up-to-date"));
            Assert.DoesNotContain("uart_read", File.ReadAllText(header));
        }

        [Fact]
        public void CreateMocksInParallelTask_counts_a_missing_header_and_a_tool_that_prints_fails_or_overruns()
        {
            string dir = TestDir.Create();
            foreach (string name in new[] { "noisy.h", "failing.h", "slow.h", "loud.h" })
                write(dir, "inc/" + name, "void f(void);\n");
            // The Ruby script picks its behaviour by the header's base name. noisy.h prints to
            // stdout and exits normally, failing.h writes to stderr and exits 3, loud.h writes
            // 100000 bytes to stderr and exits 4, and any other header (here slow.h) sleeps 30
            // seconds.
            string tool = write(dir, "tool.rb", "case File.basename(ARGV[0])\nwhen 'noisy.h' then puts 'noise'\n" +
                "when 'failing.h' then warn 'broken'; exit 3\nwhen 'loud.h' then $stderr.write('x' * 100000); exit 4\nelse sleep 30\nend\n");

            FakeBuildEngine engine = new FakeBuildEngine();
            // absent.h is not in dir/inc, so the run fails before the tool matters, with exactly
            // one error naming the file.
            CreateMocksInParallelTask missing = mocks_task(engine, dir, tool, 20000, mockable("absent.h", "--mock_path="));
            Assert.False(missing.Execute());
            Assert.Equal(1, missing.ErrorCount);
            Assert.Contains("File Not Found: 'absent.h'", engine.Errors[0].Message);

            engine = new FakeBuildEngine();
            // The timeout is 1500 ms: slow.h's 30-second sleep outruns it, while the other three
            // headers end at once.
            CreateMocksInParallelTask task = mocks_task(engine, dir, tool, 1500,
                mockable("noisy.h", "--mock_path="), mockable("failing.h", "--mock_path="), mockable("slow.h", "--mock_path="), mockable("loud.h", "--mock_path="));
            Assert.False(task.Execute());
            // One error per header: even noisy.h, whose tool exits normally, counts as failed
            // because it printed something.
            Assert.Equal(4, task.ErrorCount);
            Assert.Contains(engine.Errors, e => e.Message.Contains("noise"));
            // A nonzero exit puts "<exit code: N>" in the message together with what the tool
            // wrote to stderr.
            Assert.Contains(engine.Errors, e => e.Message.Contains("<exit code: 3>") && e.Message.Contains("broken"));
            // The overrun is recognised by the error's File, the header's path, rather than by its
            // text.
            Assert.Contains(engine.Errors, e => e.File.EndsWith("slow.h"));
            // The message still opens with the exit code, ahead of the large stderr text.
            Assert.Contains(engine.Errors, e => e.Message.StartsWith("<exit code: 4>")); // more than a pipe holds: no hang
        }

        [Fact]
        public void Macro_prototypes_get_types_and_only_legal_ones_stay()
        {
            // uart_is_ready carries a trailing block comment and uart_put is split by a
            // backslash-newline. None of the rest is expected among the legal prototypes:
            // upper-case MAX, the ignored uart_init, object-like LIMIT, stringizing #x, pasting
            // ##, variadic log_it, a repeated parameter name, a second uart_put and a
            // commented-out gone.
            string code = "#define uart_is_ready() (S & 1) /* ready? */\n#define uart_put(c) \\\n  put(c)\n#define MAX(a, b) ((a) > (b) ? (a) : (b))\n" +
                "#define uart_init() setup()\n#define hasData(buf_ptr, n) check(buf_ptr, n)\n#define LIMIT 4\n#define name_of(x) #x\n" +
                "#define glue(a, b) a ## b\n#define log_it(fmt, ...) printf(fmt, __VA_ARGS__)\n#define same(a, a) a\n#define uart_put(c) other(c)\n// #define gone(x) x\n";
            // The array drops uart_init by name, and the last argument false is the case checked
            // against the legal list.
            List<FunctionPrototype> prototypes = new CFileParser(new OptionParser()).ParseMacroFunctionPrototypes(code, new[] { "uart_init" }, false);
            CParserUtils utils = new CParserUtils();

            // The detect calls return nothing that is used, yet the filtered prototypes come out
            // typed, so the types are set on the parsed prototypes themselves.
            utils.DetectInterrogators(prototypes);
            utils.DetectParameterTypes(prototypes);
            List<FunctionPrototype> legal = utils.FilterIllegalFunctions(prototypes);

            // uart_is_ready and hasData get an int return while uart_put gets void; parameter
            // buf_ptr becomes void * while c and n become int.
            Assert.Equal(new[] { "int uart_is_ready(void);", "void uart_put(int c);", "int hasData(void *buf_ptr, int n);" }, legal.Select(p => p.ToString()));
            // With the last argument true, the parse itself yields MAX, which the legal list above
            // lacks.
            Assert.Contains(new CFileParser(new OptionParser()).ParseMacroFunctionPrototypes(code, new string[0], true), p => p.Name == "MAX");
        }

        [Fact]
        public void CreateStubsInParallelTask_writes_the_stub_and_its_copy_that_the_stub_management_includes()
        {
            string dir = TestDir.Create();
            // uart.c has a static variable and two functions, one with nested braces in its body;
            // the stub must keep the uart_read signature.
            write(dir, "src/uart.c", "#include \"uart.h\"\nstatic int last;\nint uart_read(int port) { if (port) { return last; } return 0; }\nvoid uart_write(int c) { last = c; }\n");
            string output = Path.Combine(dir, "out");
            TaskItem item = new TaskItem("uart.c");
            FakeBuildEngine engine = new FakeBuildEngine();
            // CTypesHeader names the header the stub's .h must include, and StubPrefix gives the
            // names stub_uart.c and stub_uart.h.
            CreateStubsInParallelTask task = new CreateStubsInParallelTask {
                BuildEngine = engine, TestFile = Path.Combine(dir, "test_uart.c"), Paths = new[] { Path.Combine(dir, "src") },
                ToolPath = Path.Combine(generators(), "cstub"), OutputPath = output, TimeoutPeriod = 20000,
                MaximumParallelExecutions = 2, StubableFiles = new ITaskItem[] { item }, StubPrefix = "stub_", CTypesHeader = "types.h" };

            Assert.True(task.Execute());
            Assert.Empty(engine.Errors);
            string stub = File.ReadAllText(Path.Combine(output, "stub_uart.c"));
            Assert.Contains("#include \"stubs.h\"", stub);
            Assert.Contains("int uart_read(int port)", stub);
            Assert.Contains("void stub_uart_Reset(void)", stub);
            // The output folder also receives uart.c, under the source's own name, with text equal
            // to the stub's.
            Assert.Equal(stub, File.ReadAllText(Path.Combine(output, "uart.c")));
            string header = File.ReadAllText(Path.Combine(output, "stub_uart.h"));
            Assert.Contains("#include \"types.h\"", header);
            // The stub header exposes uart_write_CallCount as an extern int.
            Assert.Contains("extern int uart_write_CallCount;", header);

            // the tool newer than the source only: up to date; newer than the stub too: made again
            File.SetLastWriteTime(Path.Combine(dir, "src", "uart.c"), new DateTime(2000, 1, 1));
            // The same task object runs again on the same engine.
            Assert.True(task.Execute());
            Assert.Contains(engine.Messages, m => m.StartsWith("Stub is up-to-date"));
            File.SetLastWriteTime(Path.Combine(output, "stub_uart.c"), new DateTime(2000, 1, 2));
            // Cleared so that the earlier up-to-date message cannot decide the next check on the
            // shared engine.
            engine.Messages.Clear();
            Assert.True(task.Execute());
            Assert.DoesNotContain(engine.Messages, m => m.StartsWith("Stub is up-to-date"));

            // Given the stub_uart.c path, the management file is expected to include stub_uart.h
            // in angle brackets and call stub_uart_Reset().
            StubManagementGeneratorTask management = new StubManagementGeneratorTask { BuildEngine = engine,
                GeneratedFiles = new[] { Path.Combine(output, "stub_uart.c") }, BasePath = output, OutputFile = Path.Combine(output, "stubs.c") };
            Assert.True(management.Execute());
            string stubs = File.ReadAllText(Path.Combine(output, "stubs.c"));
            Assert.Contains("#include <stub_uart.h>", stubs);
            Assert.Contains("stub_uart_Reset();", stubs);
        }

        [Fact]
        public void TestRunnerGeneratorTask_writes_a_runner_with_the_plugins_asked_for()
        {
            string dir = TestDir.Create();
            // In this text void test_add(void) is the fourth line and void test_div(void) the
            // ninth, the numbers run_test is expected to carry. The comment above test_div holds
            // --expect_exception=ERR_DIV; helper is static and not named test_, and tearDown is
            // never defined.
            string test = write(dir, "test_calc.c", "#include \"unity.h\"\nvoid setUp(void) { }\n\nvoid test_add(void)\n{\n}\n\n" +
                "// --expect_exception=ERR_DIV\nvoid test_div(void) { }\nstatic void helper(void) { }\n");
            string runner = Path.Combine(dir, "test_calc_Runner.c");
            // ScriptPath is the generators folder, where the task finds its runner script, and
            // both Support flags are on.
            TestRunnerGeneratorTask task = new TestRunnerGeneratorTask { BuildEngine = new FakeBuildEngine(), TestFile = test,
                GeneratedFile = runner, ScriptPath = generators(), SupportCException = true, SupportCMockStrictOrdering = true,
                IncludedFiles = new[] { "mock_uart.h", "errors.h" } };

            Assert.True(task.Execute());
            string text = File.ReadAllText(runner);
            Assert.Contains("Plugins: cexception, expect_exception, enforce_strict_ordering.", text);
            // CException.h comes first, then the IncludedFiles in the order given.
            Assert.Contains("#include \"CException.h\"\n#include \"mock_uart.h\"\n#include \"errors.h\"", text);
            Assert.Contains("int GlobalVerifyOrder;", text);
            Assert.Contains("setUp();", text);
            Assert.DoesNotContain("tearDown", text);
            // A test without --expect_exception gets CEXCEPTION_NONE; test_div gets ERR_DIV from
            // its comment.
            Assert.Contains("run_test(test_add, \"test_add\", 4, CEXCEPTION_NONE);", text);
            Assert.Contains("run_test(test_div, \"test_div\", 9, ERR_DIV);", text);
            // setUp is called because the test file defines it, while tearDown and helper stay out
            // of the runner.
            Assert.DoesNotContain("helper", text);
        }

        [Fact]
        public void TestRunnerGeneratorTask_logs_one_error_for_a_missing_test_or_a_failing_script()
        {
            string dir = TestDir.Create();
            string test = write(dir, "test_calc.c", "void test_add(void) { }\n");
            // The scripts folder holds a runner script that writes "cannot parse" to stderr and
            // exits 2.
            write(dir, "scripts/generate_test_runner.rb", "warn 'cannot parse'\nexit 2\n");
            // There are two runs: a test file that does not exist, expected to be reported with
            // "does not exists", and an existing file that the failing script rejects.
            foreach (string[] run in new[] { new[] { Path.Combine(dir, "absent.c"), "does not exists" }, new[] { test, "cannot parse" } })
            {
                // A new engine per run lets Single see only that run's error.
                FakeBuildEngine engine = new FakeBuildEngine();
                TestRunnerGeneratorTask task = new TestRunnerGeneratorTask { BuildEngine = engine, TestFile = run[0],
                    GeneratedFile = Path.Combine(dir, "runner.c"), ScriptPath = Path.Combine(dir, "scripts"), IncludedFiles = new string[0] };

                Assert.False(task.Execute());
                // The task logs its text as the error's subcategory (MSBuild prints it before "error 12").
                Assert.Single(engine.Errors);
                Assert.Contains(run[1], engine.Errors[0].Subcategory);
            }
        }
    }
}
