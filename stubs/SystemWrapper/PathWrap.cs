/*
 * Stand-in for the SystemWrapper package's PathWrap: only the members the code calls, each
 * handing on to System.IO.Path.
 */
using System.IO;

namespace SystemWrapper.IO
{
    public class PathWrap
    {
        public string Combine(string path1, string path2) { return Path.Combine(path1, path2); }

        public string GetFullPath(string path) { return Path.GetFullPath(path); }
    }
}
