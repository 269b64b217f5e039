/*
 * One test per C source scanning job, each running the task's Execute() as MSBuild does.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HalwayiCore.Code.Types;
using HalwayiCore.Parsers;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using elteNo.Features;
using elteNo.Flavours;
using elteNo.Helpers;
using Xunit;

namespace elteNo.Tests
{
    public class ScanTaskTests
    {
        internal const string MainC =
            "#include \"mock_uart.h\" // --ignore=uart_init\n" +
            "#include <string.h>\n" +
            "#include \"calc.h\" /* --defines=A=1,B */\n" +
            "/*\n#include \"mock_disabled.h\" // --defines=Z\n*/\n" +
            "#include \"drv/mock_spi.h\" // --paths=inc,lib\n";

        /// <summary>
        /// Parses MainC into include items on the given engine, so that the tasks later in a test
        /// log to the same engine.
        /// </summary>
        private static ITaskItem[] Included(FakeBuildEngine engine)
        {
            FindIncludedFilesTask task = new FindIncludedFilesTask { BuildEngine = engine, FileContents = MainC };
            Assert.True(task.Execute());
            return task.DetectedFiles;
        }

        [Fact]
        public void FindIncludedFiles_gives_names_raw_lines_and_comment_metadata()
        {
            ITaskItem[] files = Included(new FakeBuildEngine());

            Assert.Equal(new[] { "mock_uart.h", "string.h", "calc.h", "drv/mock_spi.h" }, files.Select(f => f.ItemSpec));
            // Raw holds the whole include line and RawMetadata only the text of its comment;
            // string.h, with no comment, gets an empty value.
            Assert.Equal("#include \"mock_uart.h\" // --ignore=uart_init", files[0].GetMetadata("Raw"));
            Assert.Equal("--ignore=uart_init", files[0].GetMetadata("RawMetadata"));
            Assert.Equal("", files[1].GetMetadata("RawMetadata"));
            Assert.Equal("--defines=A=1,B", files[2].GetMetadata("RawMetadata"));
        }

        [Fact]
        public void ContainsSwitchOrKey_of_an_included_file_reads_its_comment()
        {
            IncludedFile[] files = new CFileParser(new OptionParser()).GetIncludedFileListWithMetadata("#include \"uart.h\" /* --ignore_source*/\n#include \"calc.h\" //--ignore\n");
            // MetadataTransformer is looked up by its full name in the task assembly, and its
            // static ContainsSwitchOrKey is invoked with a null target.
            MethodInfo contains = typeof(FindIncludedFilesTask).Assembly.GetType("elteNo.MetadataTransformer").GetMethod("ContainsSwitchOrKey", new[] { typeof(IncludedFile), typeof(string) });

            Assert.True((bool)contains.Invoke(null, new object[] { files[0], "ignore_source" }));
            Assert.True((bool)contains.Invoke(null, new object[] { files[1], "IGNORE" }));
        }

        [Fact]
        public void FindFixtures_adds_the_includes_of_fixtures_recursively_once_each()
        {
            string dir = TestDir.Create();
            // The two fixtures include each other, so the search has to stop at files already
            // added.
            File.WriteAllText(Path.Combine(dir, "fixture_a.h"), "#include \"fixture_b.h\"\n#include \"calc.h\"\n");
            File.WriteAllText(Path.Combine(dir, "fixture_b.h"), "#include \"fixture_a.h\"\n#include \"extra.h\" // --x=1\n");
            FindFixturesTask task = new FindFixturesTask
            {
                BuildEngine = new FakeBuildEngine(), FixturePrefix = "Fixture_", SearchPaths = "missing;" + dir,
                IncludedFiles = new ITaskItem[] { new TaskItem("calc.h"), new TaskItem("fixture_a.h") }
            };

            Assert.True(task.Execute());
            // The order is the given items, then fixture_b found through fixture_a, then extra.h
            // found through fixture_b; calc.h and fixture_a are not repeated.
            Assert.Equal(new[] { "calc.h", "fixture_a.h", "fixture_b.h", "extra.h" }, task.FoundFixtures);
            // An added file carries its include line's comment as RawMetadata, like the items
            // FindIncludedFiles gives.
            Assert.Equal("--x=1", task.UpdatedFileList[3].GetMetadata("RawMetadata"));
        }

        [Fact]
        public void MetadataValueParser_joins_the_values_of_key_from_items_or_a_file()
        {
            FakeBuildEngine engine = new FakeBuildEngine();
            // "DEFINES" matches "--defines" ignoring case. Each value, "A=1" included, is followed
            // by ";". The commented-out include is never read, so Z does not appear.
            MetadataValueParserTask from_items = new MetadataValueParserTask { BuildEngine = engine, Key = "DEFINES", IncludedFiles = Included(engine) };
            Assert.True(from_items.Execute());
            Assert.Equal("A=1;B;", from_items.Values);

            string file = Path.Combine(TestDir.Create(), "main.c");
            File.WriteAllText(file, MainC);
            // With FromFile the task parses the file itself and gives the values in the same form.
            MetadataValueParserTask from_file = new MetadataValueParserTask { BuildEngine = engine, Key = "paths", FromFile = file };
            Assert.True(from_file.Execute());
            Assert.Equal("inc;lib;", from_file.Values);

            MetadataValueParserTask missing = new MetadataValueParserTask { BuildEngine = engine, Key = "paths", FromFile = file + ".none" };
            // A missing file fails Execute. Because the engine is shared, Single also shows that
            // the two earlier runs logged no error.
            Assert.False(missing.Execute());
            Assert.Single(engine.Errors);
        }

        [Fact]
        public void PathReader_combines_each_value_with_the_root()
        {
            FakeBuildEngine engine = new FakeBuildEngine();
            PathReaderTask task = new PathReaderTask { BuildEngine = engine, IncludedFiles = Included(engine), RootPath = "/proj", Key = "paths" };

            Assert.True(task.Execute());
            // Each value of --paths=inc,lib is combined with RootPath, and the results are joined
            // by ";" with no trailing separator.
            Assert.Equal(Path.Combine("/proj", "inc") + ";" + Path.Combine("/proj", "lib"), task.FullPathsFound);
        }

        [Fact]
        public void FindFilesFromIncludedFiles_takes_the_prefix_off_and_gives_metadata_chunks()
        {
            FakeBuildEngine engine = new FakeBuildEngine();
            FindFilesFromIncludedFilesTask task = new FindFilesFromIncludedFilesTask { BuildEngine = engine, IncludedFiles = Included(engine), Prefix = "MOCK_" };

            Assert.True(task.Execute());
            // Only includes starting with the prefix, matched ignoring case, are kept. FoundFiles
            // drops the prefix even after a folder, FoundFilesRaw keeps the include names, and
            // there is one metadata chunk per found file.
            Assert.Equal(new[] { "uart.h", "drv/spi.h" }, task.FoundFiles.Select(f => f.ItemSpec));
            Assert.Equal(new[] { "mock_uart.h", "drv/mock_spi.h" }, task.FoundFilesRaw.Select(f => f.ItemSpec));
            Assert.Equal(2, task.FoundFilesCount);
            Assert.Equal(2, task.ConfigMetadata.Length);
        }

        [Fact]
        public void FindMatchingMetadata_both_spellings_give_the_files_metadata_and_relative_path()
        {
            FakeBuildEngine engine = new FakeBuildEngine();
            FindFilesFromIncludedFilesTask finder = new FindFilesFromIncludedFilesTask { BuildEngine = engine, IncludedFiles = Included(engine), Prefix = "mock_" };
            finder.Execute();

            FindMatchingMetadataTask matching = new FindMatchingMetadataTask { BuildEngine = engine, File = "uart.h", RawMetaDataChunks = finder.ConfigMetadata };
            Assert.True(matching.Execute());
            // The metadata comes back with a leading space.
            Assert.Equal(" --ignore=uart_init", matching.FoundMetaData);

            FindMathcingMetadataTask mathcing = new FindMathcingMetadataTask { BuildEngine = engine, File = "drv/spi.h", RawMetaDataChunks = finder.ConfigMetadata };
            Assert.True(mathcing.Execute());
            // For a file in a folder, a --relative_path option naming that folder is appended
            // after the file's own options.
            Assert.Equal(" --paths=inc,lib --relative_path=drv", mathcing.FoundMetaData);
        }

        [Fact]
        public void CreateExpectations_writes_a_line_per_test_case_and_fails_on_an_unwritable_file()
        {
            string file = Path.Combine(TestDir.Create(), "calc.exp");
            // test_divides' block comment has prose on its first line and the options on the next;
            // the prose is dropped and the options follow the name.
            string source = "void test_adds(void)\n{\n}\n/* Divides.\n * --expect_fail --timeout=5\n */\nvoid test_divides(void) { }\n";
            CreateExpectationsTask task = new CreateExpectationsTask { BuildEngine = new FakeBuildEngine(), SourceCode = source, TestCasePrefix = "test_", ExpectationsFile = file };

            Assert.True(task.Execute());
            // One line per test case in source order; a test with no options is written as its
            // bare name.
            Assert.Equal(new[] { "test_adds", "test_divides --expect_fail --timeout=5" }, File.ReadAllLines(file));

            FakeBuildEngine engine = new FakeBuildEngine();
            // The path treats the file just written as a folder, so the write fails and Execute
            // logs the error instead of throwing.
            task = new CreateExpectationsTask { BuildEngine = engine, SourceCode = source, TestCasePrefix = "test_", ExpectationsFile = Path.Combine(file, "x", "y.exp") };
            Assert.False(task.Execute());
            Assert.Contains("Fatal Error while creating expectations file", engine.Errors[0].Message);
        }

        [Fact]
        public void FlavourParser_makes_an_item_per_section_with_its_directives()
        {
            // Within a section, "X=1" becomes "X 1", text after // is dropped and each directive
            // ends with ";". The second comment opens its section on the comment's first line.
            string source = "/*\n * .fast\n * X=1\n * Y // not this\n */\n/* .slow\n   Z\n*/\nvoid test_a(void) {}\n";
            FlavourParserTask task = new FlavourParserTask { BuildEngine = new FakeBuildEngine(), TestFileContents = source };

            Assert.True(task.Execute());
            Assert.Equal(2, task.Count);
            Assert.Equal("fast", task.Flavours[0].ItemSpec);
            Assert.Equal("X 1;Y;", task.Flavours[0].GetMetadata("Directives"));
            Assert.Equal("slow", task.Flavours[1].ItemSpec);
            Assert.Equal("Z;", task.Flavours[1].GetMetadata("Directives"));
        }

        [Fact]
        public void FeatureBuildConfigValidator_checks_the_target_and_merges_defines()
        {
            string file = Path.Combine(TestDir.Create(), "feature.c");
            File.WriteAllText(file, "/*\n * feature --variants=Debug --platforms=pc\n * --defines=A=2,NEW --import_defines=ELTENO_SCAN_TEST\n */\n// --builds_for=test+arm\n");
            // The variable named by --import_defines is set for this process, so its value shows
            // up as ELTENO_SCAN_TEST=7.
            Environment.SetEnvironmentVariable("ELTENO_SCAN_TEST", "7");
            FeatureBuildConfigValidatorTask task = new FeatureBuildConfigValidatorTask
            {
                BuildEngine = new FakeBuildEngine(), FeatureCFile = file, TargetName = "t", VariantName = "Debug",
                PlatformName = "pc", FeatureName = "feat", BaselineDefines = "A=1;B"
            };

            Assert.True(task.Execute());
            // Baseline defines come first, A=2 does not replace the baseline A=1, NEW is added,
            // the imported define follows, and each ends with ";".
            Assert.Equal("A=1;B;NEW;ELTENO_SCAN_TEST=7;", task.ParsedDefines);

            FakeBuildEngine engine = new FakeBuildEngine();
            task.BuildEngine = engine;
            // Rerunning the same task with a platform outside the listed ones fails, and the error
            // names the feature, the target and its variant+platform.
            task.PlatformName = "arm7";
            Assert.False(task.Execute());
            Assert.Contains("feat does not support current target (variant+platform) configuration (t = Debug+arm7)", engine.Errors[0].Message);
        }

        [Fact]
        public void FilterFilesList_keeps_files_under_the_folders_matching_the_glob_once()
        {
            string root = TestDir.Create();
            string a = Path.Combine(root, "src", "a.c");
            string c = Path.Combine(root, "src", "sub", "c.c");
            ITaskItem[] files = { new TaskItem(a), new TaskItem(Path.Combine(root, "src", "b.h")), new TaskItem(c), new TaskItem(Path.Combine(root, "other", "d.c")) };
            // Folders mixes a relative entry, taken under Root, with an absolute one that lies
            // inside it. The glob "*.C" has to match lowercase ".c" names.
            FilterFilesListTask task = new FilterFilesListTask { BuildEngine = new FakeBuildEngine(), Files = files, Folders = "src;" + Path.Combine(root, "src", "sub"), Root = root, Glob = "*.C" };

            Assert.True(task.Execute());
            // c.c lies under both folders yet appears once; b.h fails the glob, and d.c lies
            // outside both folders.
            Assert.Equal(new[] { a, c }, task.FilteredFiles.Select(f => f.ItemSpec));
        }
    }
}
