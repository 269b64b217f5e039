/*
 * Stand-in for the SystemWrapper package's DirectoryWrap: only the members the code calls, each
 * handing on to System.IO.Directory.
 */
using System.IO;

namespace SystemWrapper.IO
{
    public class DirectoryWrap
    {
        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption) { return Directory.GetFiles(path, searchPattern, searchOption); }
    }
}
