/*
 * The chunks of embedded config metadata: one "file|metadata" string per included file that has
 * metadata (written by CFileParser.GetEmbeddedConfigMetadata), read back per file.
 */
using System;
using System.Collections.Generic;

namespace HalwayiCore.Parsers
{
    public static class MetadataParser
    {
        public const char Separator = '|';

        // The metadata of the chunks for file (names compared ignoring case and slash kind),
        // joined with a space; "" if none.
        public static string ParseFromString(string file, string[] chunks)
        {
            List<string> found = new List<string>();
            foreach (string chunk in chunks)
            {
                int separator = chunk.IndexOf(Separator);
                if (separator >= 0 && String.Equals(normalize(chunk.Substring(0, separator)), normalize(file), StringComparison.OrdinalIgnoreCase))
                    found.Add(chunk.Substring(separator + 1).Trim());
            }
            return String.Join(" ", found);
        }

        private static string normalize(string file)
        {
            return file.Trim().Replace('\\', '/');
        }
    }
}
