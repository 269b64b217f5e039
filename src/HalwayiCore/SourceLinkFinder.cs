/*
 * Finds the sources a set of #include lines links to: for each included header, the same-named
 * .c file in the first include path holding it, then, the same way, the headers that .c file
 * includes; each source once. Headers with no source found are handed back as unresolved.
 */
using System.Collections.Generic;
using System.IO;
using SystemWrapper.IO;
using HalwayiCore.Code.Types;
using HalwayiCore.Parsers;

namespace HalwayiCore
{
    public class SourceLinkFinder
    {
        private readonly FileWrap file;
        private readonly CFileParser parser;

        public SourceLinkFinder(FileWrap file, CFileParser parser)
        {
            this.file = file;
            this.parser = parser;
        }

        public List<string> FindLinks(string includes, List<string> include_paths, out List<string> unresolved)
        {
            List<string> links = new List<string>();
            unresolved = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            Queue<string> codes = new Queue<string>();
            codes.Enqueue(includes);

            while (codes.Count > 0)
                foreach (IncludedFile included in parser.GetIncludedFileListWithMetadata(codes.Dequeue()))
                {
                    if (!seen.Add(included.Name))
                        continue;
                    string source = find_source(included.Name, include_paths);
                    if (source == null)
                    {
                        unresolved.Add(included.Name);
                        continue;
                    }
                    if (links.Contains(source))
                        continue;
                    links.Add(source);
                    codes.Enqueue(file.ReadAllText(source));
                }
            return links;
        }

        private string find_source(string header, List<string> include_paths)
        {
            string source_name = Path.ChangeExtension(header, ".c");
            foreach (string path in include_paths)
            {
                string source = Path.Combine(path, source_name);
                if (file.Exists(source))
                    return source;
            }
            return null;
        }
    }
}
