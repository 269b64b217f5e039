/*
 * Parses option strings: whitespace-separated tokens; "--key", "--key=value", "--key=v1,v2"
 * (or ';' between values) are options, a double-quoted part keeps its spaces, any other token is
 * a positional word. Never throws on prose: what is no option is a word.
 */
using System.Collections.Generic;
using System.Text;

namespace HalwayiCore.Parsers
{
    public class OptionParser : IOptionParser
    {
        public Option[] ParseOptions(string text)
        {
            return parse(tokenize(text), 0).ToArray();
        }

        public AllOptions ParseAllOptions(string text, int skip_tokens)
        {
            List<string> tokens = tokenize(text);
            bool first_is_arg = tokens.Count > skip_tokens && !is_option(tokens[skip_tokens]);
            return new AllOptions(parse(tokens, skip_tokens).ToArray(), first_is_arg);
        }

        // The options among the tokens after the first skip_tokens; positional words are passed over.
        private static List<Option> parse(List<string> tokens, int skip_tokens)
        {
            List<Option> options = new List<Option>();
            for (int i = skip_tokens; i < tokens.Count; i++)
            {
                string token = tokens[i];
                if (!is_option(token))
                    continue;
                int equals = token.IndexOf('=');
                if (equals < 0)
                    options.Add(new Option(token.Substring(2), null));
                else
                    options.Add(new Option(token.Substring(2, equals - 2), token.Substring(equals + 1)));
            }
            return options;
        }

        private static bool is_option(string token)
        {
            return token.Length > 2 && token.StartsWith("--") && token[2] != '=' && token[2] != '-';
        }

        private static List<string> tokenize(string text)
        {
            List<string> tokens = new List<string>();
            if (string.IsNullOrEmpty(text))
                return tokens;

            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '"')
                    quoted = !quoted;
                if (!quoted && char.IsWhiteSpace(c))
                {
                    if (current.Length > 0)
                        tokens.Add(current.ToString());
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            if (current.Length > 0)
                tokens.Add(current.ToString());
            return tokens;
        }
    }
}
