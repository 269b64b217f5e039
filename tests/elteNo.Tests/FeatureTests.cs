/*
 * FeatureTask run as MSBuild runs it, and the finder's rules for nested roots.
 */
using System;
using System.IO;
using System.Linq;
using HalwayiCore;
using HalwayiCore.Features;
using SystemWrapper.IO;
using Xunit;

namespace elteNo.Tests
{
    /// <summary>
    /// Features sit under a new code folder made by MakeFeatures. They are found by folder
    /// convention (feature.c in the feature's folder) or naming convention (*_feature.c), and
    /// feature files are written to an out folder beside code.
    /// </summary>
    public class FeatureTests
    {
        // code/net/wifi/ap/feature.c (folder convention, requires drivers/uart), code/drivers/uart_feature.c
        // (naming convention, requires ap back), code/net/eth with a ready feature file, code/plain (no script).
        internal static string MakeFeatures()
        {
            // code sits one level below the test folder, so the ../out that Task uses lands beside
            // it.
            string root = Path.Combine(TestDir.Create(), "code");
            // The section lines here carry the " * " prefix of a block comment, and $(ThisFileDir)
            // stands for this script's folder.
            Write(root, "net/wifi/ap/feature.c",
                "/*\n * Access point.\n * .properties\n *   <WifiAp>1</WifiAp>\n * .feature\n *   <CustomNativeFiles Include=\"$(ThisFileDir)/ap.c\" />\n" +
                " * .paths\n *   <FeatureSourceFolders Include=\"$(ThisFileDir)\" />\n *   <FeatureSourceFoldersPrivate Include=\"$(ThisFileDir)/priv\" />\n" +
                " * .requires\n *   drivers/uart\n */\nvoid ap(void) {}\n");
            // The same sections appear without the prefix. Requiring net/wifi/ap back makes a
            // cycle with ap, and this file's private folder must not appear when ap is asked for.
            Write(root, "drivers/uart_feature.c",
                "/*\n.properties\n<Uart>1</Uart>\n.paths\n<FeatureSourceFolders Include=\"$(FeatureRoot)/drivers\" />\n" +
                "<FeatureSourceFoldersPrivate Include=\"$(ThisFileDir)/priv\" />\n.requires\nnet/wifi/ap\n*/\n");
            // eth's feature.c holds only a plain comment, and the ready feature.feature beside it
            // is what gets used.
            Write(root, "net/eth/feature.c", "/* plain comment */\n");
            Write(root, "net/eth/feature.feature", "<Project />\n");
            // With no comment block at all, plain is found but cannot be built.
            Write(root, "plain/feature.c", "int x;\n");
            return root;
        }

        internal static void Write(string root, string name, string text)
        {
            string file = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>
        /// FeaturesCodeRoot lists root twice. An empty hint yields the net/eth feature, the one
        /// FinalFeatureName names.
        /// </summary>
        private static FeatureTask Task(string root, string hint, FakeBuildEngine engine)
        {
            return new FeatureTask
            {
                BuildEngine = engine, UserHint = hint, FeaturesRoot = new[] { root }, FeaturesCodeRoot = new[] { root, root },
                FeatureSourceName = "feature.c", FeatureNamingPattern = "*_feature.c", FeatureFileExtension = "feature",
                FinalFeatureName = "net/eth", OutputFolder = Path.Combine(root, "..", "out"), SourcePaths = new[] { root }
            };
        }

        [Fact]
        public void FeatureTask_writes_the_feature_file_of_a_meta_script_with_its_requires()
        {
            string root = MakeFeatures();
            FakeBuildEngine engine = new FakeBuildEngine();
            FeatureTask task = Task(root, "net/wifi/ap", engine);

            Assert.True(task.Execute());
            // The feature name's folders carry into the output path, out/net/wifi/ap.feature.
            Assert.Equal(Path.Combine(root, "..", "out", "net/wifi/ap.feature"), task.FeatureFile);
            Assert.Equal(Path.Combine(root, "net/wifi/ap/feature.c"), task.FeatureMetaFile);

            string[] lines = File.ReadAllLines(task.FeatureFile).Select(l => l.Trim()).ToArray();
            string ap = Path.Combine(root, "net/wifi/ap");
            // The indexes mark where each target begins, so the Skip/Take pairs below read one
            // target's lines; the space after Name= is in the written text.
            int props = Array.IndexOf(lines, "<Target Name= \"FeatureProperties\">");
            int files = Array.IndexOf(lines, "<Target Name= \"FeatureFiles\">");
            int paths = Array.IndexOf(lines, "<Target Name= \"FeaturePaths\">");
            // The asked feature's WifiAp comes before the required Uart, each once despite the
            // cycle.
            Assert.Equal(new[] { "<WifiAp>1</WifiAp>", "<Uart>1</Uart>" }, lines.Skip(props).Take(files - props).Where(l => l.StartsWith("<WifiAp") || l.StartsWith("<Uart")));
            // $(ThisFileDir) became ap's folder.
            Assert.Contains("<CustomNativeFiles Include=\"" + ap + "/ap.c\" />", lines.Skip(files).Take(paths - files));
            // .paths: required features first; private lines only of the feature asked for.
            Assert.Equal(new[]
            {
                "<FeatureSourceFolders Include=\"" + root + "/drivers\" />",
                "<FeatureSourceFolders Include=\"" + ap + "\" />",
                "<FeatureSourceFoldersPrivate Include=\"" + ap + "/priv\" />"
            }, lines.Skip(paths).Where(l => l.StartsWith("<FeatureSourceFolders")));
        }

        [Fact]
        public void FeatureTask_takes_a_section_named_as_the_properties_target()
        {
            string root = MakeFeatures();
            // A section titled .FeatureProperties, the target's name, is taken like .properties,
            // and its lines come out indented by three tabs.
            Write(root, "big/feature.c", "/*\n.FeatureProperties\n<Big>1</Big>\n*/\n");
            FeatureTask task = Task(root, "big", new FakeBuildEngine());
            Assert.True(task.Execute());
            Assert.Contains("\t\t\t<Big>1</Big>", File.ReadAllLines(task.FeatureFile));
        }

        [Fact]
        public void FeatureTask_takes_a_ready_feature_file_else_errs()
        {
            string root = MakeFeatures();
            FakeBuildEngine engine = new FakeBuildEngine();
            // With an empty hint, the ready net/eth/feature.feature is returned in place rather
            // than a file in out.
            FeatureTask task = Task(root, "", engine);
            Assert.True(task.Execute());
            Assert.Equal(Path.Combine(root, "net/eth/feature.feature"), task.FeatureFile);

            // The same engine collects all runs, so Last() reads the newest error.
            Assert.False(Task(root, "net/nothere", engine).Execute());
            Assert.Contains("Could not find 'net/nothere'", engine.Errors.Last().Message);
            Assert.False(Task(root, "plain", engine).Execute());
            Assert.Contains("'plain' found but could not be built", engine.Errors.Last().Message);

            Write(root, "bad/feature.c", "/*\n.requires\nnet/missing\n*/\n");
            Assert.False(Task(root, "bad", engine).Execute());
            // A required feature that does not exist fails the build, and the error names it.
            Assert.Contains("requires 'net/missing'", engine.Errors.Last().Message);
        }

        [Fact]
        public void FeatureFinder_names_features_once_from_the_innermost_root()
        {
            string root = MakeFeatures();
            string net = Path.Combine(root, "net");
            FeatureFinder finder = new FeatureFinder(new PathWrap(), new FileWrap(), new DirectoryWrap(), new FileGlobber(), new PathGlobber(new DirectoryWrap()));
            // net is listed again as a nested root, with a trailing slash.
            string[] roots = { root, net + "/" };

            // The nested root comes back without its slash, as a path to ignore when scanning the
            // outer root.
            Assert.Equal(new[] { net }, finder.GetAListOfPathsToIgnore(roots));
            var found = finder.FindByFolderConvention(roots, "feature.c", ".feature", finder.GetAListOfPathsToIgnore(roots));
            // Names are relative to the innermost root holding them, so eth and wifi/ap appear
            // under net rather than as net/eth, and each is found once.
            Assert.Equal(new[] { "plain", "eth", "wifi/ap" }, found.Select(f => f.Name));
            Assert.Equal(net, found[2].RootDir);
            // plain cannot be built, eth can through its ready feature file, and wifi/ap through
            // its meta script.
            Assert.Equal(new[] { false, true, true }, found.Select(f => f.CanBeBuilt));
            // net/eth/feature.c exists but, holding no sections, does not count as a meta file.
            Assert.True(found[1].IsFeatureFilePresent && !found[1].IsMetaFilePresent);

            var named = finder.FindByNamingConvention(new[] { Path.Combine(root, "drivers") }, "*_feature.c", new string[0]);
            // The naming pattern's fixed part is taken off uart_feature.c, leaving uart.
            Assert.Equal("uart", named.Single().Name);
        }
    }
}
