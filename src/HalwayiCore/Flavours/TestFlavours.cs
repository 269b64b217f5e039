/*
 * The test flavours of a test file: each ".name" section of its comment blocks, encoded as
 * "." + name + "\n" + its lines joined with "\n".
 */
using System.Collections.Generic;
using HalwayiCore.Utils;

namespace HalwayiCore.Flavours
{
    public class TestFlavours
    {
        private readonly MetaScriptParser script_parser;

        public TestFlavours(MetaScriptParser script_parser)
        {
            this.script_parser = script_parser;
        }

        public string[] GetEncodedFlavours(string[] blocks)
        {
            List<string> flavours = new List<string>();
            foreach (string block in blocks)
                foreach (MetaScriptParser.Section section in script_parser.ParseSections(block))
                    flavours.Add("." + section.Name + "\n" + string.Join("\n", section.Lines));
            return flavours.ToArray();
        }
    }
}
