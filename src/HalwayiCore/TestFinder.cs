/*
 * Finds a target's test files: the C files whose name starts with the test prefix, at any depth
 * under each folder of a ';'-list (relative ones taken from the project root), each once.
 * Without absolute_paths they are given relative to the project root.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HalwayiCore.Utils;
using SystemWrapper.IO;

namespace HalwayiCore
{
    public static class TestFinder
    {
        public static List<string> FindTestFiles(string test_folders, string project_root, string prefix, bool absolute_paths)
        {
            IEnumerable<string> folders;
            RelativeToAbsolutePathConverter.Convert(test_folders, project_root, out folders);

            PathGlobber path_globber = new PathGlobber(new DirectoryWrap());
            List<string> found = new List<string>();
            foreach (string folder in folders.Distinct())
                foreach (string file in new FileGlobber().ResolveFiles(path_globber.GetAllFiles(folder), prefix + "*.c", folder, true))
                {
                    string name = absolute_paths ? file : Path.GetRelativePath(project_root, file);
                    if (!found.Contains(name))
                        found.Add(name);
                }
            return found;
        }
    }
}
