/*
 * Runs the path, file-search, file-writing and metadata MSBuild tasks directly with a fake build
 * engine and checks their outputs. Tasks that write files are given a fresh folder from
 * TestDir.Create. The MSBuild XML they write is loaded back and queried under the MSBuild
 * namespace. Several tests run one task object twice, changing one input between the calls. The
 * second assertions hold only if Execute works its outputs out again from the current inputs.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using elteNo.Helpers;
using Xunit;

namespace elteNo.Tests
{
    public class FileTasksTests
    {
        /// <summary>
        /// Element names in the written project files are looked up under this namespace; a bare
        /// name would match no element of a namespaced document.
        /// </summary>
        private static readonly XNamespace msbuild = "http://schemas.microsoft.com/developer/msbuild/2003";

        [Fact]
        public void RelativeToAbsolutePathsTask_takes_relative_entries_from_root()
        {
            // The input mixes a space after a separator, an absolute entry, an empty entry and a
            // parent step. The expected output trims "src" and puts it under /proj, keeps
            // "/opt/inc" as it is, drops the empty entry and folds "lib/../inc" into "/proj/inc".
            RelativeToAbsolutePathsTask task = new RelativeToAbsolutePathsTask { BuildEngine = new FakeBuildEngine(), PathsToCheck = "src; /opt/inc;;lib/../inc", Root = "/proj" };
            Assert.True(task.Execute());
            Assert.Equal("/proj/src;/opt/inc;/proj/inc", task.ConvertedPaths);
            // The same three paths come back both as one semicolon-joined string and as one item
            // per path, in input order.
            Assert.Equal(new[] { "/proj/src", "/opt/inc", "/proj/inc" }, task.ConvertedPathsItem);
        }

        [Fact]
        public void FindFileTask_looks_one_folder_deep_only_when_asked()
        {
            string dir = TestDir.Create();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "unity.h"), "");

            FindFileTask task = new FindFileTask { BuildEngine = new FakeBuildEngine(), FileToFind = "unity.h", PathsToSearch = new[] { dir } };
            Assert.True(task.Execute());
            // Without DeepSearchEnabled only the listed folder itself is searched, so a file one
            // level down is not found. The result is an empty string, yet Execute still succeeds.
            Assert.Equal("", task.FoundFileFullPath);

            task.DeepSearchEnabled = true;
            Assert.True(task.Execute());
            // With deep search on, the same task finds the file in the subfolder and reports both
            // its full path and its folder.
            Assert.Equal(Path.Combine(dir, "sub", "unity.h"), task.FoundFileFullPath);
            Assert.Equal(Path.Combine(dir, "sub"), task.FoundFileDirectory);
        }

        [Fact]
        public void LinkFileCreationTask_writes_an_item_group_of_the_links()
        {
            string file = Path.Combine(TestDir.Create(), "links.proj");
            // The "&" in one link checks that the name is escaped when written, since
            // XDocument.Load must parse the file and give the name back unchanged.
            LinkFileCreationTask task = new LinkFileCreationTask { BuildEngine = new FakeBuildEngine(), LinkFile = file, Links = new[] { "src/calc.c", "src/a&b.c" }, ItemName = "Link" };
            Assert.True(task.Execute());

            Assert.Equal(new[] { "src/calc.c", "src/a&b.c" }, XDocument.Load(file).Descendants(msbuild + "Link").Select(i => (string)i.Attribute("Include")));
        }

        [Fact]
        public void FindRelativeNamespaceTask_gives_the_folders_under_the_root()
        {
            FakeBuildEngine engine = new FakeBuildEngine();
            // The first root does not contain the test file while the second does. The folders
            // between that root and the file, "net/wifi", become the namespace, with the file name
            // dropped.
            FindRelativeNamespaceTask task = new FindRelativeNamespaceTask { BuildEngine = engine, TestFile = "/proj/tests/net/wifi/test_scan.c", Root = new[] { "/other", "/proj/tests" } };
            Assert.True(task.Execute());
            Assert.Equal("net/wifi", task.RelativeNamespace);

            task.Root = new[] { "/other" };
            // With no root containing the file, Execute returns false and logs exactly one error,
            // since Single fails on none or several.
            Assert.False(task.Execute());
            Assert.Contains("Root could not be determined", engine.Errors.Single().Message);
        }

        [Fact]
        public void RecipeFileListCreationTask_imports_each_recipe()
        {
            string file = Path.Combine(TestDir.Create(), "recipes.proj");
            // Each recipe becomes an Import element whose Project attribute is the recipe name, in
            // the given order.
            Assert.True(new RecipeFileListCreationTask { BuildEngine = new FakeBuildEngine(), File = file, Recipes = new[] { "a.recipe", "b.recipe" } }.Execute());
            Assert.Equal(new[] { "a.recipe", "b.recipe" }, XDocument.Load(file).Descendants(msbuild + "Import").Select(i => (string)i.Attribute("Project")));
        }

        [Fact]
        public void Metadata_tasks_check_and_append_entries()
        {
            TaskItem with = new TaskItem("uart.h");
            with.SetMetadata("Metadata", "--ignore=x");
            // Only uart.h carries a value for the "Metadata" key, so ContainsMetadata is true when
            // searching for it and false for calc.h, which has none set.
            CheckMetadataTask check = new CheckMetadataTask { BuildEngine = new FakeBuildEngine(), Items = new ITaskItem[] { new TaskItem("calc.h"), with }, ItemToSearch = "uart.h", MetadataToCheck = "Metadata" };
            Assert.True(check.Execute());
            Assert.True(check.ContainsMetadata);
            check.ItemToSearch = "calc.h";
            check.Execute();
            Assert.False(check.ContainsMetadata);

            MetadataAppendEntryTask append = new MetadataAppendEntryTask { BuildEngine = new FakeBuildEngine(), Metadata = "--a", Entry = "--B" };
            Assert.True(append.Execute());
            // Appending keeps the existing metadata and adds the entry after one space, with its
            // case unchanged.
            Assert.Equal("--a --B", append.ProcessedMetadata);

            // "--b" matches "--B" while CaseSensitiveSearch is left unset; turning it on makes the
            // same search fail.
            MetadataContainsEntryTask contains = new MetadataContainsEntryTask { BuildEngine = new FakeBuildEngine(), Metadata = append.ProcessedMetadata, Entry = "--b" };
            Assert.True(contains.Execute());
            Assert.True(contains.Result);
            contains.CaseSensitiveSearch = true;
            contains.Metadata = append.ProcessedMetadata;
            contains.Execute();
            Assert.False(contains.Result);
        }
    }
}
