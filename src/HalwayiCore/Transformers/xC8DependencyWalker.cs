/*
 * Reads xc8's dependency file: one "target: file" line per file, names written as they are
 * (spaces kept).
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SystemWrapper.IO;

namespace HalwayiCore.Transformers
{
    public class xC8DependencyWalker : DependencyWalkerBase
    {
        public xC8DependencyWalker(FileWrap file) : base(file) { }

        protected override IEnumerable<string> ParseDependencies(string content)
        {
            foreach (string line in content.Split('\n'))
            {
                Match m = Regex.Match(line, @"^.*?:\s+(?<file>.*\S)\s*$");
                if (m.Success)
                    yield return m.Groups["file"].Value;
            }
        }
    }
}
