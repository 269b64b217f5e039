/*
 * Picks, of a list of file names, those lying under a root folder (directly in it unless
 * recursive) whose file name matches a glob of '*' and '?'. Names are returned as given;
 * relative ones are taken from the current folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace HalwayiCore
{
    public class FileGlobber
    {
        public string[] ResolveFiles(string[] files, string glob, string root, bool recursive)
        {
            Regex pattern = new Regex("^" + Regex.Escape(glob).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            string full_root = Path.GetFullPath(root).TrimEnd('/', '\\');
            List<string> found = new List<string>();

            foreach (string file in files)
            {
                string full = Path.GetFullPath(file);
                string folder = Path.GetDirectoryName(full);
                bool under_root = recursive
                    ? full.StartsWith(full_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    : String.Equals(folder, full_root, StringComparison.OrdinalIgnoreCase);

                if (under_root && pattern.IsMatch(Path.GetFileName(full)))
                    found.Add(file);
            }
            return found.ToArray();
        }
    }
}
