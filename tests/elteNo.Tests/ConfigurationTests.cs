/*
 * Checks how build configuration is formed from MSBuild items. TargetParser and
 * VariantPlatformClubber merge targets, variants and platforms with toolchain items into
 * configured items and throw TaskErrorException on bad input. The filter tasks pick items by the
 * user's choice regardless of case, toolchain discovery matches a CPU against family prefixes, and
 * the define builders normalise directive lists. TestDir.Item is called with a name followed by
 * metadata name/value pairs, and toolchains() supplies the two toolchains these tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using elteNo.Utils;
using Xunit;

namespace elteNo.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// gcc serves the x86 family and gccarm the stm32 and arm families. gccarm's KnownPaths
        /// start with a folder that does not exist, before known_path, and its DefaultCompilerArgs
        /// and DefaultTimeoutPeriod are what the release metadata is expected to carry.
        /// </summary>
        private static ITaskItem[] toolchains(string known_path)
        {
            return new ITaskItem[] {
                TestDir.Item("gcc", "SupportedCPUFamilies", "x86", "KnownPaths", known_path, "DefaultCompilerArgs", "-O0", "DefaultTimeoutPeriod", "10"),
                TestDir.Item("gccarm", "SupportedCPUFamilies", "stm32;arm", "KnownPaths", "/no/such/dir;" + known_path, "DefaultCompilerArgs", "-mthumb", "DefaultTimeoutPeriod", "30")
            };
        }

        private static TargetParser parser(ITaskItem[] targets, ITaskItem[] platforms, ITaskItem[] variants, string known_path)
        {
            // The constructor takes variants before platforms, the reverse of this helper's
            // parameters. "$(Platform)" is the placeholder replaced by a platform name in folder
            // metadata, and "20" comes back as GhostTimeoutPeriod.
            return new TargetParser(targets, variants, platforms, toolchains(known_path), "$(Platform)", "20", "40", null);
        }

        [Fact]
        public void TargetParser_turns_targets_into_configured_items()
        {
            string dir = TestDir.Create();
            // board splits the CPU: tests build for x86 and releases for stm32f407. TestFolders
            // holds the placeholder and Defines one NAME=VALUE define.
            ITaskItem[] platforms = { TestDir.Item("board", "TestCPU", "x86", "ReleaseCPU", "stm32f407", "Switch", "BOARD", "TestFolders", "tests/$(Platform)", "Defines", "F_CPU=8") };
            ITaskItem[] variants = { TestDir.Item("Debug", "TestFolders", "more", "TestDefines", "TRACE") };
            ITaskItem[] targets = { TestDir.Item("pc", "Variant", "Debug", "Platform", "board") };

            TaskItem target = parser(targets, platforms, variants, dir).ParseTargets().Single();

            // Switch is the target name as __PC__, then the platform's own Switch BOARD as given,
            // then the variant as __DEBUG__, each followed by a semicolon.
            Assert.Equal("__PC__;BOARD;__DEBUG__;", target.GetMetadata("Switch"));
            Assert.Equal("x86", target.GetMetadata("TestCPU"));
            Assert.Equal("gcc", target.GetMetadata("TestToolChain"));
            // stm32f407 starts with the family stm32, which selects gccarm, and its args and
            // 30-second timeout follow. Its path is expected to be dir, not the /no/such/dir
            // listed before it.
            Assert.Equal("gccarm", target.GetMetadata("ReleaseToolChain"));
            Assert.Equal("-mthumb", target.GetMetadata("ReleaseNativeCompilerArgs"));
            Assert.Equal("30", target.GetMetadata("ReleaseToolChainTimeoutPeriod"));
            Assert.Equal(dir, target.GetMetadata("ReleaseToolChainPath"));
            Assert.Equal("20", target.GetMetadata("GhostTimeoutPeriod"));
            // tests/$(Platform) becomes tests/board, and the variant's folder is appended after
            // the platform's.
            Assert.Equal("tests/board;more", target.GetMetadata("TestFolders"));
            // F_CPU=8 turns into "F_CPU 8", followed by __BOARD__, __DEBUG__ and __PC__ from the
            // platform, variant and target names. The variant's TRACE comes next, then the same
            // three switches again.
            Assert.Equal("F_CPU 8;__BOARD__;__DEBUG__;__PC__;TRACE;__BOARD__;__DEBUG__;__PC__", target.GetMetadata("TestDefines"));
        }

        [Fact]
        public void TargetParser_reports_configuration_errors()
        {
            string dir = TestDir.Create();
            ITaskItem[] variants = { TestDir.Item("Debug"), TestDir.Item("Release") };
            // board has only CPU, pc sets both CPU and TestCPU, and avr's CPU avr8 belongs to no
            // toolchain family.
            ITaskItem[] platforms = { TestDir.Item("board", "CPU", "stm32f4"), TestDir.Item("pc", "CPU", "x86", "TestCPU", "x86"), TestDir.Item("avr", "CPU", "avr8") };
            // Runs the parser on one target and returns the message; Assert.Throws fails unless
            // exactly TaskErrorException is thrown.
            Func<ITaskItem, string> error_of = target =>
                Assert.Throws<TaskErrorException>(() => parser(new[] { target }, platforms, variants, dir).ParseTargets()).Message;

            Assert.Contains("no platform defined", error_of(TestDir.Item("t", "Variant", "Debug")));
            Assert.Contains("could not locate variant 'Fast'", error_of(TestDir.Item("t", "Variant", "Fast", "Platform", "board")));
            // pc is refused for defining CPU together with TestCPU.
            Assert.Contains("cannot define CPU and ReleaseCPU or CPU and TestCPU", error_of(TestDir.Item("t", "Variant", "Debug", "Platform", "pc")));
            Assert.Contains("Could not automatically determine TestToolchain for 'avr8'", error_of(TestDir.Item("t", "Variant", "Debug", "Platform", "avr")));
        }

        [Fact]
        public void ClubVariantPlatformTask_is_refused_and_the_clubber_pairs_variants_with_platforms()
        {
            FakeBuildEngine engine = new FakeBuildEngine();
            ClubVariantPlatformTask task = new ClubVariantPlatformTask { BuildEngine = engine, Variants = new ITaskItem[] { TestDir.Item("Debug") } };
            // The task itself logs one error mentioning the licence and returns false, so the
            // clubbing is checked through VariantPlatformClubber directly.
            Assert.False(task.Execute());
            Assert.Contains("licence", engine.Errors.Single().Message);

            string dir = TestDir.Create();
            ITaskItem[] platforms = { TestDir.Item("board", "CPU", "stm32f4"), TestDir.Item("pc", "CPU", "x86", "SimulatorTimeoutPeriod", "5") };
            // Platforms is separated by "; ", and the space is dropped, as the item names
            // Debug+board and Debug+pc show.
            ITaskItem[] variants = { TestDir.Item("Debug", "Platforms", "board; pc", "SourceFolders", "src/$(Platform)") };
            var clubbed = new VariantPlatformClubber(variants, platforms, toolchains(dir), "$(Platform)", "20", "40", null).DoClubbing();

            Assert.Equal(new[] { "Debug+board", "Debug+pc" }, clubbed.Select(i => i.ItemSpec));
            // board has only a CPU, stm32f4, which the test toolchain follows too, giving gccarm.
            Assert.Equal("gccarm", clubbed[0].GetMetadata("TestToolChain"));
            Assert.Equal("src/pc", clubbed[1].GetMetadata("SourceFolders"));
            Assert.Equal("5", clubbed[1].GetMetadata("SimulatorTimeoutPeriod"));
            // The clubbed Switch holds only the variant, with no platform part.
            Assert.Equal("__DEBUG__;", clubbed[1].GetMetadata("Switch"));

            ITaskItem[] lone = { TestDir.Item("Release", "CPU", "x86", "ToolChain", "gcc") };
            // With platforms null, the variant is paired with _unknown_ and uses its own CPU and
            // ToolChain; the toolchain path comes out as gcc's known path, dir.
            TaskItem unknown = new VariantPlatformClubber(lone, null, toolchains(dir), "$(Platform)", "20", "40", null).DoClubbing().Single();
            Assert.Equal("Release+_unknown_", unknown.ItemSpec);
            Assert.Equal(dir, unknown.GetMetadata("TestToolChainPath"));

            ITaskItem[] undefined = { TestDir.Item("Debug", "Platforms", "mars") };
            // A variant naming a platform that is not defined throws.
            Assert.Throws<TaskErrorException>(() => new VariantPlatformClubber(undefined, platforms, toolchains(dir), "$(Platform)", "20", "40", null).DoClubbing());
        }

        [Fact]
        public void VariantPlatformClubber_without_platforms_builds_each_variant_with_its_own_cpu()
        {
            string dir = TestDir.Create();
            // Arm gives its own ToolChainPath, expected in place of the toolchain's known path;
            // Debug has none and gets dir.
            ITaskItem[] variants = { TestDir.Item("Debug", "CPU", "x86"), TestDir.Item("Arm", "CPU", "stm32f4", "ToolChainPath", "/opt/arm") };
            var clubbed = new VariantPlatformClubber(variants, null, toolchains(dir), "$(Platform)", "20", "40", null).DoClubbing();

            // Each variant's CPU becomes its ReleaseCPU, and the toolchain follows by family: x86
            // to gcc, stm32f4 to gccarm.
            Assert.Equal(new[] { "x86", "stm32f4" }, clubbed.Select(i => i.GetMetadata("ReleaseCPU")));
            Assert.Equal(new[] { "gcc", "gccarm" }, clubbed.Select(i => i.GetMetadata("ReleaseToolChain")));
            Assert.Equal(new[] { dir, "/opt/arm" }, clubbed.Select(i => i.GetMetadata("ReleaseToolChainPath")));
        }

        [Fact]
        public void FilterVariantPlatformTask_keeps_the_chosen_pairs()
        {
            ITaskItem[] platforms = { TestDir.Item("board"), TestDir.Item("pc") };
            ITaskItem[] variants = { TestDir.Item("Debug+board", "Variant", "Debug", "Platform", "board"), TestDir.Item("Debug+pc", "Variant", "Debug", "Platform", "pc"), TestDir.Item("Release+pc", "Variant", "Release", "Platform", "pc") };
            // Runs the filter and checks that success and an empty error list go together; any run
            // that succeeds must keep exactly Debug+pc.
            Func<string, string, FakeBuildEngine> run = (variant, platform) =>
            {
                FakeBuildEngine engine = new FakeBuildEngine();
                FilterVariantPlatformTask task = new FilterVariantPlatformTask { BuildEngine = engine, Variants = variants, Platforms = platforms, UserVariantChoice = variant, UserPlatformChoice = platform };
                bool ok = task.Execute();
                Assert.Equal(ok, engine.Errors.Count == 0);
                if (ok)
                    Assert.Equal(new[] { "Debug+pc" }, task.FilteredVariants.Select(i => i.ItemSpec));
                return engine;
            };

            // Lower-case debug and upper-case PC still match Debug+pc.
            run("debug", "PC");
            // The platform choice is a space-separated list, and mars, not among the platforms, is
            // reported.
            Assert.Contains("Unknown platform provided: 'mars'", run("Debug", "pc mars").Errors.Single().Message);
            // Both names exist, but there is no Release+board item.
            Assert.Contains("No matching variant/platform configuration", run("Release", "board").Errors.Single().Message);
        }

        [Fact]
        public void FilterTargetsTask_picks_the_chosen_target_or_all()
        {
            ITaskItem[] targets = { TestDir.Item("pc"), TestDir.Item("board") };
            // BOARD matches the target board regardless of case.
            FilterTargetsTask task = new FilterTargetsTask { BuildEngine = new FakeBuildEngine(), Targets = targets, UserTargetChoice = "BOARD" };
            Assert.True(task.Execute());
            Assert.Equal(new[] { "board" }, task.FilteredTargets.Select(i => i.ItemSpec));

            // With no choice, the same task keeps both targets.
            task.UserTargetChoice = null;
            Assert.True(task.Execute());
            Assert.Equal(2, task.FilteredTargets.Length);
        }

        [Fact]
        public void ToolchainDiscoveryTask_finds_the_toolchain_by_cpu_prefix()
        {
            // STM32F407 matches gccarm's stm32 family regardless of case, and ToolChainPaths lists
            // its KnownPaths in order, /no/such/dir included.
            ToolchainDiscoveryTask task = new ToolchainDiscoveryTask { BuildEngine = new FakeBuildEngine(), CPU = "STM32F407", Toolchains = toolchains("/opt/arm") };
            Assert.True(task.Execute());
            Assert.Equal("gccarm", task.DiscoveredToolchain);
            Assert.Equal(new[] { "/no/such/dir", "/opt/arm" }, task.ToolChainPaths);

            task.CPU = "pic18f";
            // No family fits pic18f, so Execute throws; Assert.Throws requires the exact type
            // Exception.
            Assert.Throws<Exception>(() => task.Execute());

            // Entries on indented lines, as a toolchain XML file writes them.
            Assert.Equal("arm", ToolchainDiscoveryTask.FindToolchain(new[] { TestDir.Item("arm", "SupportedCPUFamilies", "\n    avr;\n    stm32\n  ") }, "STM32F407"));
        }

        [Fact]
        public void GhostAdditionalDirectivesBuilder_forms_directives_and_rejects_a_missing_value()
        {
            // Spaces around names and around = are trimmed and a newline separates like a
            // semicolon. C keeps the value x=y.
            GhostAdditionalDirectivesBuilder task = new GhostAdditionalDirectivesBuilder { BuildEngine = new FakeBuildEngine(), Directives = "A = 1;\n B;C=x=y" };
            Assert.True(task.Execute());
            Assert.Equal("A=1;B;C=x=y;", task.ProcessedOutput);
            // Each define becomes /D plus the define, in quotes, with a space before it.
            Assert.Equal(" \"/DA=1\" \"/DB\" \"/DC=x=y\"", task.FormedAdditionalDirectives);

            FakeBuildEngine engine = new FakeBuildEngine();
            // A name with = but an empty value after trimming is refused, with the define quoted
            // in the error.
            Assert.False(new GhostAdditionalDirectivesBuilder { BuildEngine = engine, Directives = "A= " }.Execute());
            Assert.Contains("\"A=\"", engine.Errors.Single().Message);
        }

        [Fact]
        public void TransformDefinesTask_replaces_the_symbol()
        {
            // Every = is replaced, so C=x=y gives C x y, and the \r\n is dropped as a separator
            // before a closing semicolon is added.
            DefineTransformers.TransformDefinesTask task = new DefineTransformers.TransformDefinesTask { BuildEngine = new FakeBuildEngine(), Directives = "A=1;\r\nB;C=x=y", Symbol = '=', Replacement = ' ' };
            Assert.True(task.Execute());
            Assert.Equal("A 1;B;C x y;", task.ProcessedOutput);
        }

        [Fact]
        public void FormatPathsToList_gives_a_files_folder_relative_to_the_base()
        {
            string root = TestDir.Create();
            Directory.CreateDirectory(Path.Combine(root, "inc dir"));
            File.WriteAllText(Path.Combine(root, "inc dir", "calc.h"), "");
            // One string holds a file and its own folder, separated by a semicolon. Both give the
            // same folder, expected once, relative to the root and with its space kept.
            string paths = Path.Combine(root, "inc dir", "calc.h") + ";" + Path.Combine(root, "inc dir");
            // The base passed ends in a slash, and the result carries no leading separator.
            Assert.Equal(new[] { "inc dir" }, BuildUtils.FormatPathsToList(new[] { paths }, root + "/"));
        }

        [Fact]
        public void Define_hashes_by_key_and_keeps_a_value_holding_equals()
        {
            // Two defines with the same name and different values count as equal, so the set holds
            // one; HashSet keeps the first added.
            Assert.Single(new HashSet<Define> { Define.Parse("A=1"), Define.Parse("A=2") });
            // ToString gives back both = signs, so the value keeps everything after the name.
            Assert.Equal("C=x=y", Define.Parse("C=x=y").ToString());
        }
    }
}
