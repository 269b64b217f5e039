/*
 * Static helpers that turn MSBuild property strings and items into compiler-ready forms.
 * Semicolon-separated path and define lists are split, cleaned and de-duplicated. They are then
 * rendered as quoted -I and -D arguments, with each argument followed by a space. Source items are
 * resolved to absolute paths, extra tool arguments are split per line, and Define lists are joined
 * back into a semicolon string.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Microsoft.Build.Framework;

namespace elteNo.Utils
{
    public class BuildUtils
    {
        /// <summary>
        /// Each input entry may hold several ';'-separated paths. The result keeps first-seen order
        /// with duplicates removed.
        /// </summary>
        public static List<string> FormatPathsToList(string[] paths, string relative_path = "")
        {
            List<string> uniqueIncludePaths = new List<string>(paths.Length);

            foreach(string path_line in paths)
            {
                // Transform all the paths to a full absolute path.
                string converted_path_line = path_line.Replace("\"", "").Replace(@"\\", @"\");
                // Quotes are removed and doubled backslashes collapsed first. For example,
                // "\"C:\\\\inc\\\\\";lib" yields the parts C:\inc\ and lib.
                string[]  path_dirs = converted_path_line.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);

                foreach(string path in path_dirs)
                {
                    // Only one trailing backslash is removed, so a lone "\" becomes empty and is
                    // skipped.
                    string local_path = path;
                    // If for some reason we ended up with a dangling slash, remove it.
                    if(local_path.EndsWith("\\"))
                        local_path = local_path.Substring(0, local_path.Length-1);

                    // It's possible that this thing is only composed of a single
                    // slash. This is fundamentally wrong, so we skip any erroneous paths.
                    if(local_path.Length == 0) 
                        continue;

                    // Relative entries are resolved against the process's current directory.
                    string uniqueInclude = Path.GetFullPath(local_path);

                    // If we got a relative path reference, we may use it optionally to
                    // create relative references in the generated files.
                    if (!String.IsNullOrWhiteSpace(relative_path)) 
                    {
                        // relative_path must be absolute for the Uri constructor. Uri treats its
                        // last segment as a file unless it ends in a slash. With base
                        // C:\proj\build\ and include C:\proj\src\inc, the result is "../src/inc".
                        // With base C:\proj\build, the result is "src/inc".
                        Uri include_fullpath = new Uri(uniqueInclude);
                        Uri relativepath_fullpath = new Uri(relative_path);
                        uniqueInclude = Uri.UnescapeDataString(relativepath_fullpath.MakeRelativeUri(include_fullpath)
                                                             .ToString())
                                                             .Replace('\\', '/');
                     }


                    // Yes, this is a file path, and not a directory path!
                    // since we're goold programmers, we remove the filename, and leave
                    // up to the path.
                    if(File.Exists(Path.GetFullPath(local_path)))
                        uniqueInclude = Path.GetDirectoryName(uniqueInclude);

                    // This runs after any file has been reduced to its folder, so two files in one
                    // folder give one entry. The comparison is case-sensitive.
                    if(!uniqueIncludePaths.Contains(uniqueInclude))
                        uniqueIncludePaths.Add(uniqueInclude);
                }
            }
            return uniqueIncludePaths;
        }

        public static List<string> FormatDirectivesToList(string preprocessor_directives) 
        {
                // The list that we're going to return, it contains the defines formated for
                // the compiler command lines.
            List<string> CreatedFlags = new List<string>();

            // A null input gives an empty list. Entries are not trimmed here;
            // CreatePreprocessorDirectiveArgs removes newlines, tabs and surrounding spaces later.
            if(preprocessor_directives != null)
            CreatedFlags.AddRange(
                preprocessor_directives.Split(
                    new char[] {';'}, StringSplitOptions.RemoveEmptyEntries));

            return CreatedFlags;
        }
        
        // Utilities ---

        public static string CreatePreprocessorDirectiveArgs(IEnumerable<string> preprocessorDirectives, bool remove_duplicates = true)
        {
            string directive_args = String.Empty;

            // Since we're getting the preprocessor defines from many different location, 
            // determining at which season a thing was defined could be an issue, first
            // added, first processed. Anyways, we remove duplicates as a measure of
            // creating a hackish, yet working override system.
            List<string> alreadyAddedDefines = new List<string>();
            // The first occurrence wins. ["A=1", "\n B ", "A=1"] gives "\"-DA=1\" \"-DB\" ".
            // Duplicates are compared on the whole cleaned text, so "A=1" and "A=2" are both
            // emitted.
            foreach(string preprocessor_directive in preprocessorDirectives)
            {
                    // We should remove all possible new lines & tabulators here
                string converted_line = preprocessor_directive;

                converted_line = converted_line.Replace("\r\n", "");
                converted_line = converted_line.Replace("\r", "");
                converted_line = converted_line.Replace("\n", "");
                converted_line = converted_line.Replace("\t", "");
                converted_line = converted_line.Trim();

                    // Skip everything which is already defined, or empty lines.
                if(String.IsNullOrEmpty(converted_line) || 
                    alreadyAddedDefines.Contains(converted_line) && remove_duplicates)
                    continue;

                alreadyAddedDefines.Add(converted_line);
                directive_args += "\"-D" + converted_line + "\" ";
            }

            return directive_args;
        }

        public static string CreatePreprocessorDirectiveArgs(string preprocessorDirectives)
        {
            // Splits on ';' and then formats with duplicate removal on.
            return CreatePreprocessorDirectiveArgs(FormatDirectivesToList(preprocessorDirectives));
        }

        public static string CreateIncludePathsArgs(IEnumerable<string> includePaths)
        {
            // Paths are quoted as given, with no de-duplication or cleanup.
            string include_dir_args = string.Empty;
            foreach(string include_path in includePaths)
                include_dir_args += "\"-I" + include_path + "\" ";
            return include_dir_args;
        }

        public static List<string> FormatExtraToolArgs(string given_args, out string args_compounded)
        {
            List<string> compounded_args = new List<string>();

            args_compounded = String.Empty;
            if(String.IsNullOrEmpty(given_args) || String.IsNullOrWhiteSpace(given_args))
                return compounded_args;

            // Splits only on Environment.NewLine and trims each line. "a\r\n  b" on Windows gives
            // the list [a, b] and args_compounded " a b ". Empty or whitespace input returns an
            // empty list and an empty string.
            string[] lines = given_args.Trim().Split(new string[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);

            args_compounded = " ";

            foreach(string l in lines) 
            {
                string line = l.Trim();
                compounded_args.Add(line);
                args_compounded += line + " ";
            }

            return compounded_args;
        }

        public static List<string> FormatSourceFilesToList(ITaskItem[] source_files)
        {
            // Preparing for the iteration, so we collect all the files in a single array.
            List<string> SourceFiles = new List<string>(source_files.Length);

            // Iterates through all the MSBuild item references, creates a
            // list of source files to process.
            foreach(ITaskItem item in source_files)
                SourceFiles.Add(Path.GetFullPath(item.GetMetadata("Identity").Replace(@"\\", @"\")));

            return SourceFiles;
        }


        // Conversions

        public static string ConvertPathToRelative(string path, string root)
        {
            // Removes every case-sensitive occurrence of root, then trims spaces and slashes from
            // both ends. Path C:\proj\src\a.c with root C:\proj gives "src\a.c".
            return Path.GetFullPath(path).Replace(root, "").Trim(new char[] {' ', '\\', '/'});
        }


        public static string FormatDirectivesFromList(List<Define> directives)
        {
            string returnable = string.Empty;
            // Each Define is written through ToString and followed by ';'. [A, B=2] gives
            // "A;B=2;", and an empty list gives "".
            foreach(Define d in directives)
                returnable += d + ";" ;

            return returnable;
        }

        public static Define ParseDefine(string raw) 
        {
            return Define.Parse(raw);
        }
    }
}
