/*
 * Reads the sections of a comment block: a line ".name" starts a section holding the lines up
 * to the next section or the block's end (blank lines and a leading '*' of a decorated block
 * dropped). Text before the first section is not part of any.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace HalwayiCore.Utils
{
    public class MetaScriptParser
    {
        public class Section
        {
            public string Name { get; private set; }   // without the leading '.'
            public List<string> Lines { get; private set; }

            public Section(string name)
            {
                Name = name;
                Lines = new List<string>();
            }
        }

        private static readonly Regex section_line = new Regex(@"^\.([A-Za-z_][\w\-]*)$");

        public List<Section> ParseSections(string block)
        {
            List<Section> sections = new List<Section>();
            Section current = null;
            foreach (string raw_line in block.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw_line.Trim();
                if (line.StartsWith("*"))
                    line = line.Substring(1).Trim();

                Match match = section_line.Match(line);
                if (match.Success)
                {
                    current = new Section(match.Groups[1].Value);
                    sections.Add(current);
                }
                else if (current != null && line.Length > 0)
                    current.Lines.Add(line);
            }
            return sections;
        }
    }
}
