/*
 * One comment of a C file, read as options: a "//" comment is one line, a block comment is
 * multi-line when it spans lines. Lines hold the comment's text, one entry per non-blank line,
 * without the leading '*' of a decorated block.
 */
using System;

namespace HalwayiCore.Parsers
{
    public class ExecutableBlock
    {
        private readonly IOptionParser option_parser;

        public string[] Lines { get; private set; }
        public bool IsMultiline { get; private set; }

        public ExecutableBlock(IOptionParser option_parser, string[] lines, bool is_multiline)
        {
            this.option_parser = option_parser;
            Lines = lines;
            IsMultiline = is_multiline;
        }

        public AllOptions AttemptToParseAllOptions()
        {
            return AttemptToParseAllOptions(0);
        }

        // The options of all lines, the first skip_tokens tokens passed over. Prose gives no options.
        public AllOptions AttemptToParseAllOptions(int skip_tokens)
        {
            return option_parser.ParseAllOptions(String.Join(" ", Lines), skip_tokens);
        }
    }
}
