/*
 * What a piece of text gave the option parser: its positional words and its options.
 */
using System;

namespace HalwayiCore.Parsers
{
    public class AllOptions
    {
        private readonly Option[] options;

        public AllOptions(Option[] options, bool first_token_is_arg)
        {
            this.options = options;
            HasArg0 = first_token_is_arg;
        }

        // The first token is a positional word, not an option.
        public bool HasArg0 { get; private set; }

        // The first option whose key is one of the aliases (ignoring case), else null.
        public Option FindOption(string[] aliases)
        {
            foreach (Option option in options)
                foreach (string alias in aliases)
                    if (String.Equals(option.Key, alias, StringComparison.OrdinalIgnoreCase))
                        return option;
            return null;
        }
    }
}
