/*
 * Stand-in for the SystemWrapper package's FileWrap: only the members the code calls, each
 * handing on to System.IO.File.
 */
using System;
using System.IO;

namespace SystemWrapper.IO
{
    public class FileWrap
    {
        public bool Exists(string path) { return File.Exists(path); }

        public string ReadAllText(string path) { return File.ReadAllText(path); }

        public void WriteAllText(string path, string contents) { File.WriteAllText(path, contents); }

        public DateTime GetLastWriteTime(string path) { return File.GetLastWriteTime(path); }
    }
}
