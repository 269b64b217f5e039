/*
 * Stand-in for the SystemWrapper package's PathWrap: only the members the code calls, each
 * handing on to System.IO.Path.
 */
using System.IO;

namespace SystemWrapper.IO
{
    public class PathWrap
    {
        public string GetFullPath(string path) { return Path.GetFullPath(path); }
    }
}
