/*
 * Checks three generators of text files: the stub management C pair, an IDE project with its
 * settings files, and the test fixture XML. Each test runs its task against a fresh folder with a
 * fake build engine. It then reads the files back, as plain text for the C code and through
 * XDocument for the XML, and asserts on chosen lines, elements and attribute values. The IDE test
 * runs the same task a second time with other compiler arguments and checks the rewritten
 * .cproject.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xunit;

namespace elteNo.Tests
{
    public class GeneratedFilesTests
    {
        [Fact]
        public void StubManagementGeneratorTask_writes_header_and_source()
        {
            string dir = TestDir.Create();
            string output = Path.Combine(dir, "stub_management.c");
            // The stub sits in a drivers folder under BasePath, so its header is included as
            // "drivers/stub_uart.h". The management header is read from the same folder as
            // OutputFile.
            Stubs.StubManagementGeneratorTask task = new Stubs.StubManagementGeneratorTask { BuildEngine = new FakeBuildEngine(), BasePath = dir, OutputFile = output, GeneratedFiles = new[] { Path.Combine(dir, "drivers", "stub_uart.c") } };
            Assert.True(task.Execute());

            string header = File.ReadAllText(Path.Combine(dir, "stub_management.h"));
            Assert.Contains("void Stubs_Reset ( void );", header);
            string source = File.ReadAllText(output);
            Assert.Contains("#include <stub_management.h>", source);
            Assert.Contains("#include <drivers/stub_uart.h>", source);
            // The reset call is the stub's file name, stub_uart, with "_Reset()" added, indented
            // by one tab.
            Assert.Contains("\tstub_uart_Reset();", source);
            Assert.Contains("void Stubs_Setup (void)", source);
        }

        [Fact]
        public void IDEProjectCreatorTask_writes_the_eclipse_project()
        {
            string root = TestDir.Create();
            string output = Path.Combine(root, "ide");
            Directory.CreateDirectory(output);
            IDE.IDEProjectCreatorTask task = new IDE.IDEProjectCreatorTask
            {
                BuildEngine = new FakeBuildEngine(), ProjectName = "net/wifi", ProjectRoot = root, OutputPath = output,
                SourceFiles = new ITaskItem[] { new TaskItem(Path.Combine(root, "src", "main.c")) },
                PreprocessorDirectives = "DEBUG;F_CPU=8", IncludePaths = new[] { Path.Combine(root, "inc") },
                CompilerArgs = "-O2 -specs=nano.specs", LinkerArgs = "-Wl,--gc-sections", ToolchainPath = "/opt/arm", Processor = "STM32F407VG"
            };
            Assert.True(task.Execute());

            XDocument project = XDocument.Load(Path.Combine(output, ".project"));
            // The slash in ProjectName becomes a dot in the written project name.
            Assert.Equal("net.wifi", project.Root.Element("name").Value);
            XElement link = project.Descendants("link").Single();
            // Each source becomes a linked resource whose name is its path below ProjectRoot
            // placed under a "src" folder, here "src/src/main.c". Its location keeps the full
            // path.
            Assert.Equal("src/src/main.c", link.Element("name").Value);
            Assert.Equal(Path.Combine(root, "src", "main.c"), link.Element("location").Value);

            XDocument cproject = XDocument.Load(Path.Combine(output, ".cproject"));
            // Option values are gathered from the whole .cproject, so the asserts need not know
            // where each option sits.
            var values = cproject.Descendants("option").Select(o => (string)o.Attribute("value")).ToList();
            Assert.Contains("STM32F407VG", values);
            Assert.Contains("/opt/arm", values);
            Assert.Contains("-O2", values);
            Assert.Contains("-Wl,--gc-sections", values);
            var list = cproject.Descendants("listOptionValue").Select(o => (string)o.Attribute("value")).ToList();
            // List values keep their order: the two defines, split at the semicolon, then the
            // include paths.
            Assert.Equal(new[] { "DEBUG", "F_CPU=8", Path.Combine(root, "inc") }, list);
            Assert.True(File.Exists(Path.Combine(output, ".settings", "language.settings.xml")));
            // The processor name also goes into the hardware device prefs file under .settings, as
            // an MCU setting.
            Assert.Contains("MCU=STM32F407VG", File.ReadAllText(Path.Combine(output, ".settings", "com.atollic.truestudio.debug.hardware_device.prefs")));

            // Each specs option is dropped alone, not what stands between two of them.
            task.CompilerArgs = "-specs=nano.specs -O2 --specs=nosys.specs";
            Assert.True(task.Execute());
            Assert.Contains("-O2", XDocument.Load(Path.Combine(output, ".cproject")).Descendants("option").Select(o => (string)o.Attribute("value")));
        }

        [Fact]
        public void TestFixtureGeneratorTask_lists_project_tools_and_selected_target()
        {
            string file = Path.Combine(TestDir.Create(), "fixture.xml");
            TaskItem sim = new TaskItem("sim30");
            sim.SetMetadata("Type", "Simulator");
            sim.SetMetadata("KnownPaths", "/opt/sim;/usr/sim");
            TaskItem gcc = new TaskItem("gcc");
            gcc.SetMetadata("KnownPaths", "/usr/bin");
            TaskItem board = new TaskItem("board");
            board.SetMetadata("TestCPU", "pic24f");
            board.SetMetadata("Frequency", "8000000");
            board.SetMetadata("GhostTimeoutPeriod", "7");
            TestFixtures.TestFixtureGeneratorTask task = new TestFixtures.TestFixtureGeneratorTask
            {
                BuildEngine = new FakeBuildEngine(), ProjectName = "demo", TestFixtureFileName = file, KnownToolChains = new ITaskItem[] { sim, gcc },
                Targets = new ITaskItem[] { new TaskItem("pc"), board }, SelectedTarget = "BOARD", Variants = new[] { "Debug" }, Platforms = new[] { "pic" },
                DefaultGhostTimeoutPeriod = 3, DefaultSimulatorTimeoutPeriod = 9
            };
            Assert.True(task.Execute());

            XElement project = XDocument.Load(file).Root;
            Assert.Equal("demo", (string)project.Attribute("Name"));
            // Only sim is marked as a Simulator, and only its KnownPaths reach ToolPaths; gcc's
            // path is left out.
            Assert.Equal(new[] { "/opt/sim", "/usr/sim" }, project.Element("ToolPaths").Elements().Select(e => e.Value));
            Assert.Equal("Debug", project.Element("Variants").Value);
            // SelectedTarget "BOARD" still picks the item "board", so the match ignores case. Only
            // the selected target is written, and it keeps its own lowercase name.
            XElement target = project.Element("Targets").Elements().Single();
            Assert.Equal("board", (string)target.Attribute("Name"));
            Assert.Equal("pic24f", (string)target.Attribute("CPU"));
            // CPUMake is not among the board's metadata, so the task fills it in itself.
            Assert.Equal("MCHP", (string)target.Attribute("CPUMake"));
            Assert.Equal("8000000", (string)target.Attribute("Frequency"));
            // The board's own GhostTimeoutPeriod of 7 wins over the default of 3. The board sets
            // no simulator period, so the default of 9 is written.
            Assert.Equal("7", (string)target.Attribute("GhostTimeoutPeriod"));
            Assert.Equal("9", (string)target.Attribute("SimulatorTimeoutPeriod"));
        }
    }
}
