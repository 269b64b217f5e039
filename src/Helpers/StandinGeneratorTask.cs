/*
 * Defines an MSBuild task whose Execute reports zero found files and an empty array and always
 * succeeds. Its private helpers are parsing and rewriting steps over C sources. parse_file turns
 * text into a LogicalCSource, apply_logical_transformations filters its functions by options, and
 * apply_textual_transformations blanks static keywords in return types. locate_file and save_file
 * resolve and write paths.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using elteNo.Utils;
using HalwayiCore.Parsers;
using HalwayiCore.Parsers.Utils;
using HalwayiCore.Code.Transoformations;
using HalwayiCore.Code.Types;
using HalwayiCore.Code;

using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace elteNo.Helpers
{
    public class StandinGeneratorTask : Task
    {
        #region Required Properties
        [Required]
        public ITaskItem[] IncludedFiles { get; set; }
        [Required]
        public string[] PrefixesToIgnore { get; set; }
        [Required]
        public string[] SearchPaths { get; set; }
        [Required]
        public string OutputPath { get; set; }
        #endregion
        #region Output Properties
        [Output]
        public string[] FoundFiles { get; set; }
        [Output]
        public int FoundFilesCount { get; set; }
        #endregion

        /// <summary>
        /// Parser, renderer and filter objects that the helpers call through.
        /// </summary>
        private CFileParser parser;
        private LogicalCFileParser logical_parser;
        private CodeRenderer code_renderer;
        private LogicalCFilter logical_filter;

        public override bool Execute()
        {
            FoundFilesCount = 0;
            FoundFiles = new string[0];
            return true;
        }

        #region Helpers

        private LogicalCSource parse_file(string original_file_contents)
        {
            return logical_parser.ParseSourceFileContents(original_file_contents);
        }

        /// <summary>
        /// Search paths are tried in list order and the first existing file wins. Returns null when
        /// no path contains the file.
        /// </summary>
        private string locate_file(string filename, List<string> search_paths)
        {
            foreach (string path in search_paths)
            {
                string file_path = Path.Combine(path, filename);
                if (File.Exists(file_path))
                {
                    return file_path;
                }
            }
            return null;
        }

        private List<CEntityBase> apply_logical_transformations(LogicalCSource logical_source, AllOptions options)
        {
            // An absent "only" or "ignore" option is passed to the filter as null.
            string[] pick_functions;
            if (!options.TryGetValues("only", out pick_functions))
                pick_functions = null;
            
            string[] ignore_functions;
            if (!options.TryGetValues("ignore", out ignore_functions))
                ignore_functions = null;

            return logical_filter.ApplyAllFilters<FunctionDeclaration>(logical_source, ignore_functions, pick_functions);
        }

        private string apply_textual_transformations(string text, LogicalCSource logical_source, AllOptions options)
        {
            // Spans are read from the original text and written into a copy. Lengths never change,
            // so source offsets for later functions remain valid.
            StringBuilder text_to_process = new StringBuilder(text);
            foreach (Function function in logical_source.AllFunctions)
            {
                int start_index = function.ReturnVariable.SourceCodeIndex;
                int length = function.ReturnVariable.SourceCodeLength;
                string entry = text.Substring(start_index, length);
                // "static" is replaced by exactly six spaces. Example: "static int" becomes six
                // spaces followed by " int", at the same offset.
                string replace = System.Text.RegularExpressions.Regex.Replace(entry, @"\b(static)\b", "      ");
                // Copies over the same span character by character, which relies on replace having
                // exactly length characters.
                for (int i = 0; i < length; i++)
                {
                    text_to_process[i + start_index] = replace[i];
                }
            }
            return text_to_process.ToString();
        }

        /// <summary>
        /// Overwrites any existing file and returns the full path written.
        /// </summary>
        private string save_file(string filename, string path, string contents)
        {
            string file_path = Path.Combine(path, filename);
            File.WriteAllText(file_path, contents);
            return file_path;
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }
        #endregion
    }
}
