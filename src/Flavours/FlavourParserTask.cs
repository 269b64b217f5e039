/*
 * Extracts test flavours from C test-file text and returns one MSBuild item per flavour, with that
 * flavour's directives as metadata. Multiline comment blocks are collected, stripped of
 * single-line comments and decoded by TestFlavours. Each encoded flavour string is then split into
 * a name line and directive lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using HalwayiCore.Flavours;
using HalwayiCore.Parsers;
using HalwayiCore.Utils;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace elteNo.Flavours
{
    public class FlavourParserTask 
        : Task
    {
        #region Required Properties
        [Required]
        public string TestFileContents { get; set; }
        #endregion

        #region Output Properties
        [Output]
        public ITaskItem[] Flavours { get; set; }
        [Output]
        public int Count { get; set; }
        #endregion

        public override bool Execute()
        {
            CFileParser file_parser = new CFileParser(new OptionParser());
            List<string> comment_blocks = file_parser.GetMultilineCommentedBlocks(TestFileContents);
            for (int i = 0; i < comment_blocks.Count; i++)
                comment_blocks[i] = file_parser.RemoveAllSingleLineComments(comment_blocks[i]);

            TestFlavours parser = new TestFlavours(new MetaScriptParser());
            string[] unsanitized_flavours = parser.GetEncodedFlavours(comment_blocks.ToArray());

            List<ITaskItem> flavours = new List<ITaskItem>();
            for (int i = 0; i < unsanitized_flavours.Length; i++)
            {
                // Every '=' becomes a space, in the name line as well as in the directives.
                if (unsanitized_flavours[i].Contains("="))
                    unsanitized_flavours[i] = unsanitized_flavours[i].Replace('=', ' ');
                int first_newline_index = unsanitized_flavours[i].IndexOf('\n');
                // The name skips the first character and runs to the first newline, then is
                // trimmed. Example: "xfast\nA=1\nB" gives the name "fast" and Directives "A 1;B;".
                string flavour_name = unsanitized_flavours[i].Substring(1, first_newline_index).Trim();

                TaskItem current_flavour = new TaskItem(flavour_name);
                // Blank lines are dropped. Each remaining line ends with a semicolon, including
                // the last one.
                string[] directives = unsanitized_flavours[i].Substring(first_newline_index, 
                    unsanitized_flavours[i].Length - first_newline_index).Trim().Split(new char[]{'\n'},
                    StringSplitOptions.RemoveEmptyEntries);
                string flavour_directives = string.Empty;
                foreach(string directive in directives)
                    flavour_directives += directive + ";";

                current_flavour.SetMetadata("Directives", flavour_directives);

                flavours.Add(current_flavour);
            }

            this.Flavours = flavours.ToArray();
            // Count always equals the number of items in Flavours.
            this.Count = flavours.Count;
            return true;
        }


        #region Helpers
        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }
        #endregion
    }
}
