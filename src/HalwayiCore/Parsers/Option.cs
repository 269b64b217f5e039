/*
 * One option of a metadata string: --key, --key=value or --key=v1,v2. The raw values are split
 * on ',' and ';' outside double quotes; the quotes are dropped, empty values are dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace HalwayiCore.Parsers
{
    public class Option
    {
        public string Key { get; private set; }
        public string[] Values { get; private set; }

        public string[] ValuesDowncased
        {
            get { return Array.ConvertAll(Values, v => v.ToLower()); }
        }

        // "key" or "key=v1,v2": how the option is written as one line of a .metadata file.
        public string KeyValuePair
        {
            get { return Values.Length == 0 ? Key : Key + "=" + String.Join(",", Values); }
        }

        public Option(string key, string raw_values)
        {
            Key = key;
            Values = split_values(raw_values);
        }

        // True when the flag is there (ignoring case) with no values.
        public static bool ContainsOnlyFlag(Option[] options, string flag)
        {
            foreach (Option option in options)
                if (String.Equals(option.Key, flag, StringComparison.OrdinalIgnoreCase) && option.Values.Length == 0)
                    return true;
            return false;
        }

        private static string[] split_values(string raw)
        {
            List<string> values = new List<string>();
            if (string.IsNullOrEmpty(raw))
                return values.ToArray();

            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in raw)
            {
                if (c == '"')
                    quoted = !quoted;
                else if (!quoted && (c == ',' || c == ';'))
                {
                    add_value(values, current);
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            add_value(values, current);
            return values.ToArray();
        }

        private static void add_value(List<string> values, StringBuilder value)
        {
            if (value.Length > 0)
                values.Add(value.ToString());
        }
    }
}
