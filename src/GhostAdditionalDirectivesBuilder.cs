/*
 * An MSBuild task that turns a semicolon-separated list of preprocessor directives into two
 * strings. ProcessedOutput holds each normalized directive followed by a semicolon.
 * FormedAdditionalDirectives holds each directive as a quoted /D switch with a leading space. Line
 * breaks and tabs are stripped first, and each entry is normalized by ParseDirective. Any
 * malformed entry logs an error and fails the task. Empty or whitespace-only input succeeds and
 * leaves both outputs unset.
 */
using System;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace elteNo
{
    public class GhostAdditionalDirectivesBuilder
        : Microsoft.Build.Utilities.Task
    {
        public String Directives { get; set; }

        [Output]
        public String FormedAdditionalDirectives { get; set; }

        [Output]
        public String ProcessedOutput { get; set; }

        public override bool Execute()
        {
            string directivesToPassOn = string.Empty;
            string configurationOutput = string.Empty;

            if (String.IsNullOrEmpty(this.Directives) || String.IsNullOrWhiteSpace(this.Directives))
                return true;

            // Removing line breaks and tabs lets directives span several lines in the project
            // file, but it also removes tabs inside values.
            Directives = Directives.Replace("\r\n", "");
            Directives = Directives.Replace("\r", "");
            Directives = Directives.Replace("\n", "");
            Directives = Directives.Replace("\t", "");

            // RemoveEmptyEntries drops empty segments, so a trailing or doubled semicolon adds no
            // directive.
            string[] directives = this.Directives.Trim().Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            try
            {
                foreach (string directive in directives)
                {

                        String processedDirective = GhostAdditionalDirectivesBuilder.ParseDirective(directive);
                        configurationOutput += processedDirective + ";";
                        // For the input A = 1; B, ProcessedOutput becomes A=1;B; and
                        // FormedAdditionalDirectives becomes "/DA=1" "/DB", each switch in quotes
                        // with a leading space.
                        directivesToPassOn += " \"/D" + processedDirective + "\"";

                }
            }
            catch (Exception error)
            {
                this.Log.LogErrorFromException(error);
                return false;
            }

            this.ProcessedOutput = configurationOutput;
            this.FormedAdditionalDirectives = directivesToPassOn;
            return true;
        }

        /// <summary>
        /// Trims the directive. When it contains '=', the key and the first value part are trimmed,
        /// and any further parts are rejoined untrimmed with '='. A directive without '=' is
        /// returned only trimmed. RemoveEmptyEntries drops empty pieces, so doubled '=' signs
        /// collapse: X=a==b becomes X=a=b.
        /// </summary>
        public static string ParseDirective(string raw)
        {
            string output = raw.Trim();

            int indexOf = output.IndexOf('=');

            if (indexOf > -1)
            {
                string[] split = output.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                string key = split.Length > 0 ? split[0].Trim() : string.Empty;
                string value = split.Length > 1 ? split[1].Trim() : string.Empty;

                for (int i = 2; i < split.Length; i++)
                    value += "=" + split[i];

                // Both X= and =5 throw here. For =5, the split yields only [5], so 5 becomes the
                // key and the value is empty.
                if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(value))
                    throw new System.FormatException("Directive contains missing key/value: \"" + output + "\"");

                output = key + "=" + value;
            }

            return output;
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }
    }
}
