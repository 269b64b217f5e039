/*
 * Reads gcc's dependency file (-MMD -MF): make rules "target: file file \" with lines continued by
 * a backslash and spaces in names written "\ ".
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SystemWrapper.IO;

namespace HalwayiCore.Transformers
{
    public class GCCDependencyWalker : DependencyWalkerBase
    {
        public GCCDependencyWalker(FileWrap file) : base(file) { }

        protected override IEnumerable<string> ParseDependencies(string content)
        {
            string joined = Regex.Replace(content, @"\\\r?\n", " ");
            foreach (string line in joined.Split('\n'))
            {
                // The target ends at the first colon followed by a space ("C:\" is no target end).
                Match target = Regex.Match(line, @"^(.*?):(\s|$)");
                if (target.Success == false)
                    continue;
                foreach (Match name in Regex.Matches(line.Substring(target.Length), @"(\\ |\S)+"))
                    yield return name.Value.Replace("\\ ", " ");
            }
        }
    }
}
