/*
 * Lists the files under a folder, at any depth, in ordinal order (FileGlobber then picks among them).
 */
using System;
using System.IO;
using SystemWrapper.IO;

namespace HalwayiCore
{
    public class PathGlobber
    {
        private readonly DirectoryWrap directory;

        public PathGlobber(DirectoryWrap directory)
        {
            this.directory = directory;
        }

        public string[] GetAllFiles(string root)
        {
            string[] files = directory.GetFiles(root, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }
    }
}
