/*
 * Turns a ';'-separated list of paths into absolute paths: each relative entry is taken from
 * root, absolute ones stay as they are. Empty entries are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace HalwayiCore.Utils
{
    public static class RelativeToAbsolutePathConverter
    {
        public static string Convert(string paths, string root, out IEnumerable<string> converted_paths)
        {
            List<string> converted = new List<string>();
            if (paths != null)
                foreach (string path in paths.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string trimmed = path.Trim();
                    if (trimmed.Length > 0)
                        converted.Add(Path.GetFullPath(Path.IsPathRooted(trimmed) ? trimmed : Path.Combine(root, trimmed)));
                }

            converted_paths = converted;
            return String.Join(";", converted);
        }
    }
}
