/*
 * Tests of the toolchain tasks: each builds a small C program (src/main.c, src/calc.c, inc/calc.h)
 * with its tools - gcc, Debian's arm-none-eabi, or the stand-ins in stubs/microchip - as MSBuild
 * runs it; then the rules they share: up-to-date checks, tool errors, a missing toolchain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xunit;
using elteNo.Toolchains;
using elteNo.Toolchains.Ghost;
using elteNo.Toolchains.C18;
using elteNo.Toolchains.C32;
using elteNo.Toolchains.xC8;
using elteNo.Toolchains.xC32;

namespace elteNo.Tests
{
    /// <summary>
    /// Each test builds a fresh project with project(), points a task at a tools folder through
    /// setup(), runs Execute on a FakeBuildEngine, then checks the files written and the messages
    /// or errors logged. The tests run real gcc, ar and arm-none-eabi tools found on PATH, make
    /// symbolic links and shell scripts, and split PATH on ':', so they need a Unix host.
    /// </summary>
    public class ToolchainTests
    {
        /// <summary>
        /// Resolved from the test assembly's output folder, so it holds only while that folder sits
        /// five levels below the one containing stubs.
        /// </summary>
        static readonly string microchip = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/microchip"));

        /// <summary>
        /// main.c uses BASE without defining it, so it compiles only if PreprocessorDirectives
        /// reaches the compiler. The obj, bin and tools folders start empty.
        /// </summary>
        static string project()
        {
            string dir = TestDir.Create();
            foreach (string sub in new[] { "src", "inc", "obj", "bin", "tools" })
                Directory.CreateDirectory(Path.Combine(dir, sub));
            File.WriteAllText(Path.Combine(dir, "inc", "calc.h"), "int add(int a, int b);\n");
            File.WriteAllText(Path.Combine(dir, "src", "calc.c"), "int calls = 0;\nint add(int a, int b) { calls++; return a + b; }\n");
            // With BASE=3, add(3, 2) gives 5, so main returns 0; any other BASE makes it return 1.
            File.WriteAllText(Path.Combine(dir, "src", "main.c"), "#include \"calc.h\"\nint total;\nint main(void) { total = add(BASE, 2); return total == 5 ? 0 : 1; }\n");
            return dir;
        }

        // dir/tools with links NAME.exe -> the program on PATH, given as pairs.
        static string tools(string dir, params string[] pairs)
        {
            string folder = Path.Combine(dir, "tools");
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // First throws if no PATH entry holds the program, which fails the test before any
                // assertion. The links get the .exe names the tasks look up.
                string target = Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, pairs[i + 1])).First(File.Exists);
                File.CreateSymbolicLink(Path.Combine(folder, pairs[i]), target);
            }
            return folder;
        }

        static string[] arm_tools(string prefix)
        {
            // Gives four name and target pairs. For "arm-atollic-eabi" the names are
            // arm-atollic-eabi-gcc.exe and so on, so that task runs the arm-none-eabi tools under
            // its own names.
            return new[] { "gcc", "objcopy", "size", "ar" }.SelectMany(t => new[] { prefix + "-" + t + ".exe", "arm-none-eabi-" + t }).ToArray();
        }

        /// <summary>
        /// Sets every input a task reads. Callers override single properties on the returned task
        /// before Execute.
        /// </summary>
        static T setup<T>(T task, string dir, string root, bool executable = true) where T : BuildTaskBase
        {
            task.BuildEngine = new FakeBuildEngine();
            task.SourceFiles = new[] { "main.c", "calc.c" }.Select(f => (ITaskItem)new TaskItem(Path.Combine(dir, "src", f))).ToArray();
            task.ArtifactsFolder = Path.Combine(dir, "obj");
            task.IncludePaths = new[] { Path.Combine(dir, "inc") };
            task.BinFolder = Path.Combine(dir, "bin");
            task.OutputName = "app";
            task.DebugBuild = false;
            task.Processor = "PIC32MX795F512L";
            task.CreateExecutable = executable;
            // dir/none never exists, so a build only succeeds if the task skips a missing root and
            // goes on to the next path.
            task.PossibleToolChainRootPaths = new[] { Path.Combine(dir, "none"), root };
            task.ToolBinariesTimeoutPeriod = 60000;
            task.MaximumParallelRuns = 2;
            task.ProjectRoot = dir;
            // Must stay BASE=3 for the program built in the GCC test to exit with 0.
            task.PreprocessorDirectives = "BASE=3";
            return task;
        }

        /// <summary>
        /// The cast holds only for tasks given a FakeBuildEngine, as setup and the directives test
        /// do.
        /// </summary>
        static FakeBuildEngine engine(Task task) { return (FakeBuildEngine)task.BuildEngine; }

        static void assert_files(string dir, params string[] files)
        {
            foreach (string file in files)
                Assert.True(File.Exists(Path.Combine(dir, file)), file);
        }

        // The objects in an archive, as ar t lists them.
        static string[] archived(string archive)
        {
            // Uses the host's ar, not the task's tools. The listing keeps archive order, so the
            // callers also check that objects go in SourceFiles order.
            var ar = Process.Start(new ProcessStartInfo("ar", "t \"" + archive + "\"") { RedirectStandardOutput = true });
            string listing = ar.StandardOutput.ReadToEnd();
            ar.WaitForExit();
            return listing.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void GCCBuild_compiles_links_and_the_program_runs_then_archives()
        {
            string dir = project();
            string root = tools(dir, "gcc.exe", "gcc", "ar.exe", "ar");
            var task = setup(new GCCBuild(), dir, root);

            Assert.True(task.Execute());
            assert_files(dir, "obj/main.o", "obj/main.d", "obj/calc.o", "obj/calc.c.compiler.log", "bin/app.exe");
            // Shows that the directive from PreprocessorDirectives is recorded in main.c's
            // compiler log.
            Assert.Contains("BASE=3", File.ReadAllText(Path.Combine(dir, "obj/main.c.compiler.log")));
            // gcc builds a native program; the .exe name is only the task's naming. Exit code 0
            // proves BASE=3 was passed.
            var program = Process.Start(Path.Combine(dir, "bin/app.exe"));
            program.WaitForExit();
            Assert.Equal(0, program.ExitCode);

            // A second task on the same folders, with CreateExecutable false, so it writes
            // bin/app.a instead of a program.
            Assert.True(setup(new GCCBuild(), dir, root, executable: false).Execute());
            Assert.Equal(new[] { "main.o", "calc.o" }, archived(Path.Combine(dir, "bin/app.a")));
        }

        [Theory]
        [InlineData("arm-none-eabi")]
        [InlineData("arm-atollic-eabi")]
        public void GCCArmBuild_and_GCCArmAtollicBuild_make_elf_hex_print_the_size_and_archive(string prefix)
        {
            string dir = project();
            string root = tools(dir, arm_tools(prefix));
            BuildTaskBase task = prefix == "arm-none-eabi" ? new GCCArmBuild() : new GCCArmAtollicBuild();
            // nosys.specs lets newlib link without system call implementations, which a bare-metal
            // link otherwise lacks.
            setup(task, dir, root).LinkerArgs = "--specs=nosys.specs";

            Assert.True(task.Execute());
            assert_files(dir, "obj/main.o", "obj/main.d", "obj/main.c.compiler.log", "bin/app.elf", "bin/app.map");
            // Intel HEX records begin with ':'.
            Assert.StartsWith(":", File.ReadAllText(Path.Combine(dir, "bin/app.hex")));
            // The size tool's report has text, data and bss columns, and the task passes it on as
            // a message.
            Assert.Contains(engine(task).Messages, m => m.Contains("text") && m.Contains("bss"));

            // The cast gives the conditional one type, since the two branches are different task
            // classes.
            var archive = prefix == "arm-none-eabi" ? new GCCArmBuild() : (BuildTaskBase)new GCCArmAtollicBuild();
            Assert.True(setup(archive, dir, root, executable: false).Execute());
            Assert.Equal(new[] { "main.o", "calc.o" }, archived(Path.Combine(dir, "bin/app.a")));
        }

        [Fact]
        public void C18Build_compiles_and_links_with_mcc18_and_mplink()
        {
            string dir = project();
            var task = setup(new C18Build(), dir, microchip);
            // The PIC32 default from setup is replaced with a PIC18 part.
            task.Processor = "PIC18F452";

            Assert.True(task.Execute());
            assert_files(dir, "obj/main.o", "obj/calc.o", "obj/main.c.compiler.log", "bin/app.cof", "bin/app.map", "bin/app.hex");
            Assert.Contains("-DBASE=3", File.ReadAllText(Path.Combine(dir, "obj/main.o")));
        }

        [Theory]
        [InlineData(typeof(C32Build))]
        [InlineData(typeof(xC32Build))]
        public void C32Build_and_xC32Build_link_print_memory_and_archive(Type type)
        {
            string dir = project();
            // Activator.CreateInstance needs each task type to have a public parameterless
            // constructor.
            var task = setup((BuildTaskBase)Activator.CreateInstance(type), dir, microchip);

            Assert.True(task.Execute());
            assert_files(dir, "obj/main.o", "obj/main.d", "obj/main.c.compiler.log", "bin/app.elf", "bin/app.map", "bin/app.hex");
            // Two variables of 4 bytes in a 512 KB part with 128 KB of data memory.
            Assert.Contains(engine(task).Messages, m => m.Contains("Data    Memory :       8 / 131072  0%"));
            // 524288 bytes is the 512 KB of program memory.
            Assert.Contains(engine(task).Messages, m => m.Contains("Program Memory :") && m.Contains("/ 524288"));

            var archive = setup((BuildTaskBase)Activator.CreateInstance(type), dir, microchip, executable: false);
            Assert.True(archive.Execute());
            assert_files(dir, "bin/app.a");
        }

        [Fact]
        public void xC8Build_links_and_archives()
        {
            string dir = project();
            Assert.True(setup(new xC8Build(), dir, microchip).Execute());
            // xc8 writes .p1 intermediate files where the gcc-based tasks write .o.
            assert_files(dir, "obj/main.p1", "obj/main.d", "obj/main.c.compiler.log", "bin/app.cof", "bin/app.map", "bin/app.hex");

            Assert.True(setup(new xC8Build(), dir, microchip, executable: false).Execute());
            // With CreateExecutable false, xc8's library comes out as .lpp, not .a.
            assert_files(dir, "bin/app.lpp");
        }

        [Fact]
        public void BuildInlinePropertiesGenTask_gives_D_and_I_arguments()
        {
            // The duplicate X=1 is dropped: the expected output holds it once.
            var task = new BuildInlinePropertiesGenTask { BuildEngine = new FakeBuildEngine(), Paths = new[] { "/a/inc", "/b/inc" }, Directives = "X=1;Y;X=1" };

            Assert.True(task.Execute());
            // Each argument is quoted and followed by one space, the last included.
            Assert.Equal("\"-DX=1\" \"-DY\" ", task.ProcessedDirectives);
            Assert.Equal("\"-I/a/inc\" \"-I/b/inc\" ", task.ProcessedPaths);
        }

        // gcc's and xc8's dependency files: nothing changed builds nothing; a touched header
        // recompiles only the file including it (main.c), then links.
        [Fact]
        public void A_second_run_builds_nothing_and_a_touched_header_recompiles_its_sources()
        {
            // Each kind gets its own project, so its timestamps start clean.
            foreach (string kind in new[] { "gcc", "xc8" })
            {
                string dir = project();
                string root = kind == "gcc" ? tools(dir, "gcc.exe", "gcc") : microchip;
                string ext = kind == "gcc" ? ".o" : ".p1";
                // A new task each run gives a fresh FakeBuildEngine, so the messages checked
                // belong to that run alone.
                Func<BuildTaskBase> run = () =>
                {
                    BuildTaskBase task = kind == "gcc" ? new GCCBuild() : new xC8Build();
                    Assert.True(setup(task, dir, root).Execute());
                    return task;
                };
                run();
                DateTime main_time = File.GetLastWriteTime(Path.Combine(dir, "obj/main" + ext));
                DateTime calc_time = File.GetLastWriteTime(Path.Combine(dir, "obj/calc" + ext));

                var second = run();
                // The match is case-sensitive, so it depends on the task's exact wording,
                // "compiling" and "Linking".
                Assert.DoesNotContain(engine(second).Messages, m => m.Contains("compiling") || m.Contains("Linking"));

                File.SetLastWriteTime(Path.Combine(dir, "inc/calc.h"), DateTime.Now);
                var third = run();
                // Only main.c includes calc.h, so one file is outdated.
                Assert.Contains(engine(third).Messages, m => m.Contains("Outdated Files (1)"));
                Assert.Contains(engine(third).Messages, m => m.Contains("Linking"));
                Assert.True(File.GetLastWriteTime(Path.Combine(dir, "obj/main" + ext)) > main_time, kind);
                // calc's object is not rewritten, so its time stays equal to the first build's.
                Assert.Equal(calc_time, File.GetLastWriteTime(Path.Combine(dir, "obj/calc" + ext)));
            }
        }

        [Fact]
        public void Tool_errors_and_a_missing_toolchain_are_MSBuild_errors()
        {
            // A syntax error (gcc, ARM) or an #error (xc8): the error names the file and line.
            foreach (string kind in new[] { "gcc", "arm", "xc8" })
            {
                string dir = project();
                string main = Path.Combine(dir, "src", "main.c");
                File.WriteAllText(main, "#include \"calc.h\"\n#error no clock set\nint main(void) { return add(1 2); }\n");
                BuildTaskBase task = kind == "gcc" ? setup(new GCCBuild(), dir, tools(dir, "gcc.exe", "gcc"))
                                   : kind == "arm" ? setup(new GCCArmBuild(), dir, tools(dir, arm_tools("arm-none-eabi")))
                                   : setup(new xC8Build(), dir, microchip);
                Assert.False(task.Execute());
                var error = engine(task).Errors.First();
                Assert.Equal((main, 2), (error.File, error.LineNumber));
                Assert.Contains("no clock set", error.Message);
                // Only the gcc-based tools are checked for the line-3 error as well.
                if (kind != "xc8")
                    Assert.Contains(engine(task).Errors, e => e.File == main && e.LineNumber == 3);
            }

            // A linker failure with no file and line still gives an error with the tool's output.
            string link_dir = project();
            // Without add, main's call to add cannot be resolved at link time.
            File.WriteAllText(Path.Combine(link_dir, "src", "calc.c"), "int calls;\n");
            var link = setup(new GCCBuild(), link_dir, tools(link_dir, "gcc.exe", "gcc"));
            Assert.False(link.Execute());
            Assert.Contains(engine(link).Errors, e => e.Message.Contains("undefined reference"));

            // Neither dir/none nor /nowhere exists, and exactly one error is expected.
            var missing = setup(new C32Build(), project(), "/nowhere");
            Assert.False(missing.Execute());
            Assert.Contains("Could not find toolchain binaries", engine(missing).Errors.Single().Message);
        }

        // gcc.exe and ar.exe write 100 KB to stdout and to stderr first, and sleep 5 s while
        // dir/hang exists: the build neither hangs nor outlives its timeout.
        [Fact]
        public void Tools_writing_much_do_not_hang_and_tools_that_hang_time_out()
        {
            // Here tools holds shell scripts, not links.
            string dir = project(), root = Path.Combine(dir, "tools");
            // Writes 100000 x's to stdout and then 100000 y's to stderr, broken by fold into
            // 80-character lines. That is more than a Linux pipe holds, so a task that read output
            // only after exit would block. If dir/hang exists, the script then sleeps 5 s.
            string noise = "head -c 100000 /dev/zero | tr '\\0' x | fold; head -c 100000 /dev/zero | tr '\\0' y | fold >&2\n[ -e '" + dir + "/hang' ] && sleep 5\n";
            File.WriteAllText(Path.Combine(root, "gcc.exe"), "#!/bin/sh\n" + noise + "exec gcc \"$@\"\n");
            File.WriteAllText(Path.Combine(root, "ar.exe"), "#!/bin/sh\n" + noise + "exec ar \"$@\"\n");
            // Mode 0700, so the scripts can run.
            foreach (string tool in Directory.GetFiles(root))
                File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Func<BuildTaskBase, bool> run = task =>
            {
                // Runs on the thread pool so that Wait can fail the test after 20 s instead of
                // hanging it. Result rethrows anything Execute threw, wrapped in
                // AggregateException.
                var execute = System.Threading.Tasks.Task.Run(task.Execute);
                Assert.True(execute.Wait(20000), "hangs");
                return execute.Result;
            };

            Assert.True(run(setup(new GCCBuild(), dir, root)));
            // A full line of y's shows the linker's stderr reached the log.
            Assert.Contains(new string('y', 80), File.ReadAllText(Path.Combine(dir, "bin/app.linker.log")));
            Assert.True(run(setup(new GCCBuild(), dir, root, executable: false)));

            // New directives, then the compiler times out: the next build compiles all again.
            File.WriteAllText(Path.Combine(dir, "hang"), "");
            var compile = setup(new GCCBuild(), dir, root);
            (compile.PreprocessorDirectives, compile.ToolBinariesTimeoutPeriod) = ("BASE=4", 500);
            // A 500 ms timeout against a 5 s sleep makes the compile fail.
            Assert.False(run(compile));
            File.Delete(Path.Combine(dir, "hang"));
            var again = setup(new GCCBuild(), dir, root);
            again.PreprocessorDirectives = "BASE=4";
            // Same directives as the failed run, yet every file must compile again. With BASE=4,
            // main would return 1, but this program is not run.
            Assert.True(run(again));
            Assert.Contains(engine(again).Messages, m => m.Contains("All files are outdated"));

            // A linker that times out without its output is an error.
            File.WriteAllText(Path.Combine(dir, "hang"), "");
            // The objects are current, so with the program deleted only the link runs, and it
            // hangs.
            File.Delete(Path.Combine(dir, "bin/app.exe"));
            var link = setup(new GCCBuild(), dir, root);
            (link.PreprocessorDirectives, link.ToolBinariesTimeoutPeriod) = ("BASE=4", 500);
            Assert.False(run(link));
            // The check relies on this exact wording from the task.
            Assert.Contains(engine(link).Errors, e => e.Message.Contains("failed to produce new output"));
        }
    }
}
