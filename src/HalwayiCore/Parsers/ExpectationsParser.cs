/*
 * Finds the test cases of a test file - functions "void <prefix>...(void)" with a body - and
 * the options of the comment right above each (a block comment, or the "//" lines there).
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace HalwayiCore.Parsers
{
    public class ExpectationsParser
    {
        private readonly ICFileParser c_parser;
        private readonly IOptionParser option_parser;

        public ExpectationsParser(ICFileParser c_parser, IOptionParser option_parser)
        {
            this.c_parser = c_parser;
            this.option_parser = option_parser;
        }

        public TestCaseExpectation[] ParseExpectations(string source, string test_prefix)
        {
            Regex test_function = new Regex(@"\bvoid\s+(" + Regex.Escape(test_prefix) + @"\w*)\s*\(\s*(void)?\s*\)\s*\{");
            List<TestCaseExpectation> expectations = new List<TestCaseExpectation>();

            foreach (Match match in test_function.Matches(source))
            {
                string comment = comment_above(source.Substring(0, match.Index));
                List<string> lines = new List<string>();
                foreach (ExecutableBlock block in c_parser.ParseExecutableBlocks(comment))
                    lines.AddRange(block.Lines);

                expectations.Add(new TestCaseExpectation(match.Groups[1].Value, option_parser.ParseOptions(String.Join(" ", lines))));
            }
            return expectations.ToArray();
        }

        // The comment that ends the text (blank space aside), or "".
        private static string comment_above(string text)
        {
            text = text.TrimEnd();
            if (text.EndsWith("*/"))
            {
                int open = text.LastIndexOf("/*", text.Length - 2, StringComparison.Ordinal);
                return open < 0 ? string.Empty : text.Substring(open);
            }

            // The run of whole "//" lines at the end.
            string[] lines = text.Split('\n');
            int first = lines.Length;
            while (first > 0 && lines[first - 1].Trim().StartsWith("//"))
                first--;
            return String.Join("\n", lines, first, lines.Length - first);
        }
    }
}
