/*
 * ProjectQueryTask: refused by the licence check under MSBuild; its code after Validate() is
 * reached by reflection on its private members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HalwayiCore;
using HalwayiCore.Features;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using SystemWrapper.IO;
using Xunit;

namespace elteNo.Tests
{
    public class ProjectQueryTests
    {
        /// <summary>
        /// Builds a task with two variants, two platforms and two targets. Only the pc target,
        /// which is also the selected one, is given feature folders, test folders and the two CPU
        /// values.
        /// </summary>
        private static ProjectQueryTask MakeTask(string project_root)
        {
            return new ProjectQueryTask
            {
                BuildEngine = new FakeBuildEngine(), ProjectName = "demo", ProjectRoot = project_root, SelectedTarget = "pc",
                Variants = new[] { TestDir.Item("debug"), TestDir.Item("release") }, Platforms = new[] { TestDir.Item("x86"), TestDir.Item("arm") },
                Targets = new[]
                {
                    TestDir.Item("pc", "Variant", "debug", "Platform", "x86", "FeatureFolders", "code", "TestFolders", "tests;tests/net", "ReleaseCPU", "m4", "CPU", "m0"),
                    TestDir.Item("board", "Variant", "release", "Platform", "arm")
                },
                FeatureSourceName = "feature.c", FeatureNamingPattern = "*_feature.c", FeatureFileExtension = "feature", TestFilePrefix = "test_"
            };
        }

        // What Execute does after Validate(), field by field; the lines logged.
        private static string Query(ProjectQueryTask task, string field)
        {
            // A new engine for each query means the returned text holds only the messages logged
            // for this one field.
            FakeBuildEngine engine = new FakeBuildEngine();
            task.BuildEngine = engine;
            DirectoryWrap directory = new DirectoryWrap();
            // Query never runs Execute, so the private finder property is set by reflection to a
            // FeatureFinder built on the file system wrappers.
            typeof(ProjectQueryTask).GetProperty("finder", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(task, new FeatureFinder(new PathWrap(), new FileWrap(), directory, new FileGlobber(), new PathGlobber(directory)));
            // Paths are made absolute before the field is served, the same order as the steps
            // after Validate().
            Invoke(task, "convert_relative_paths_to_absolute_paths");
            Invoke(task, "service_field", field);
            // Messages are joined with "|", so a field that logs several lines, such as
            // "variants", reads "debug|release".
            return String.Join("|", engine.Messages);
        }

        private static void Invoke(ProjectQueryTask task, string method, params object[] args)
        {
            try
            {
                typeof(ProjectQueryTask).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(task, args);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps whatever the private method throws; rethrowing the inner
                // exception lets the tests assert on that exception's own message.
                throw ex.InnerException;
            }
        }

        [Fact]
        public void ProjectQueryTask_is_refused_by_the_licence_check()
        {
            FakeBuildEngine engine = new FakeBuildEngine();
            ProjectQueryTask task = MakeTask("/tmp");
            task.BuildEngine = engine;
            task.Field = "variants";

            // Through the public Execute the licence check stops the task, so the field is never
            // served.
            Assert.False(task.Execute());
            Assert.Contains("licence", engine.Errors[0].Message);
        }

        [Fact]
        public void ProjectQueryTask_prints_each_field_behind_the_check()
        {
            // MakeFeatures returns a path whose parent folder becomes ProjectRoot, and the test
            // files are written under tests/ in that folder.
            string code = FeatureTests.MakeFeatures();
            string project = Path.GetDirectoryName(code);
            FeatureTests.Write(project, "tests/net/test_net.c", "");
            FeatureTests.Write(project, "tests/net/helper.c", "");
            FeatureTests.Write(project, "tests/uart/test_uart.c", "");
            ProjectQueryTask task = MakeTask(project);

            // helper.c lacks the test_ prefix, so "tests" lists only two files.
            // tests/net/test_net.c lies under both test folders yet appears once, relative to
            // "tests". Keys mix singular and plural forms, and "TESTS.count" is capitalised, so
            // the field lookup accepts each of these spellings.
            Dictionary<string, string> expected = new Dictionary<string, string>
            {
                { "project.name", "demo" }, { "project.root", project },
                { "variants", "debug|release" }, { "variants.count", "2" }, { "variant.first", "debug" }, { "variants.last", "release" },
                { "platforms", "x86|arm" }, { "platforms.count", "2" }, { "platform.first", "x86" }, { "platforms.last", "arm" },
                { "context", "pc (debug+x86)" },
                { "features", "By Folder Convention|\tnet/eth|\tnet/wifi/ap|\tplain|By Naming Convention|\tdrivers/uart" },
                { "feature.count", "4" },
                { "targets", "pc (debug+x86)|board (release+arm)" }, { "targets.names", "pc|board" },
                { "targets.count", "2" }, { "targets.first", "pc" }, { "targets.last", "board" },
                { "target.cpu.release", "m4" }, { "target.cpu.test", "m0" },
                { "tests", "net/test_net|uart/test_uart" }, { "TESTS.count", "2" }
            };
            foreach (KeyValuePair<string, string> field in expected)
                Assert.Equal(field.Key + "=" + field.Value, field.Key + "=" + Query(task, field.Key));
        }

        [Fact]
        public void ProjectQueryTask_finds_a_target_named_in_capitals()
        {
            ProjectQueryTask task = MakeTask(Path.GetTempPath());
            task.Targets[0].ItemSpec = "PC";   // SelectedTarget "pc": Execute lowers it
            // The context prints the item's own spelling, "PC", while finding it ignores case.
            Assert.Equal("PC (debug+x86)", Query(task, "context"));
            Assert.Equal("m4", Query(task, "target.cpu.release"));
        }

        [Fact]
        public void ProjectQueryTask_errs_on_an_unknown_field_or_target()
        {
            ProjectQueryTask task = MakeTask(Path.GetTempPath());
            // An unknown field throws with the field name quoted and followed by a question mark.
            Assert.Equal("'target.colour' ?", Assert.ThrowsAny<Exception>(() => Query(task, "target.colour")).Message);

            task.SelectedTarget = "nope";
            // An unknown selected target gets different wording from the tests field and the
            // features field, so each message is asserted on its own.
            Assert.Equal("target 'nope' not found.", Assert.ThrowsAny<Exception>(() => Query(task, "tests")).Message);
            Assert.Equal("nope - target not found.", Assert.ThrowsAny<Exception>(() => Query(task, "features")).Message);
        }
    }
}
