/*
 * Reads C source text: its #include lines with the metadata in their comments, its comments as
 * blocks of options or text, and its function-like macros as prototypes. String and character
 * literals are passed over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using HalwayiCore.Code.Types;

namespace HalwayiCore.Parsers
{
    public class CFileParser : ICFileParser
    {
        private readonly IOptionParser option_parser;

        private static readonly Regex macro_function = new Regex(@"^\s*#\s*define\s+([A-Za-z_]\w*)\(([^)]*)\)(.*)$");

        private static readonly Regex include_line = new Regex(@"^\s*#\s*include\s*(""([^""]+)""|<([^>]+)>)(.*)$");

        public CFileParser(IOptionParser option_parser)
        {
            this.option_parser = option_parser;
        }

        // One IncludedFile per #include "x" or #include <x> line; its metadata is the text of a
        // comment on the same line. A line that starts inside a /* */ comment is no include.
        public IncludedFile[] GetIncludedFileListWithMetadata(string code)
        {
            List<IncludedFile> files = new List<IncludedFile>();
            code = code.Replace("\r\n", "\n");
            List<Comment> blocks = find_comments(code).FindAll(c => c.is_block);
            int line_start = 0;
            foreach (string line in split_lines(code))
            {
                int start = line_start;
                line_start += line.Length + 1;
                if (blocks.Exists(c => c.start < start && start < c.end))
                    continue;
                Match match = include_line.Match(line);
                if (!match.Success)
                    continue;
                string name = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
                string metadata = comment_text_of(match.Groups[4].Value);
                files.Add(new IncludedFile(name.Trim(), line.Trim(), metadata, option_parser.ParseOptions(metadata)));
            }
            return files.ToArray();
        }

        // The files whose file name starts with prefix (ignoring case), the prefix taken off;
        // raw gets the same files as they were.
        public IncludedFile[] FindFilesFromIncludedFileList(IncludedFile[] files, string prefix, out IncludedFile[] raw)
        {
            List<IncludedFile> found = new List<IncludedFile>();
            List<IncludedFile> originals = new List<IncludedFile>();
            foreach (IncludedFile file in files)
            {
                string file_name = Path.GetFileName(file.Name);
                if (!file_name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                string name = file.Name.Substring(0, file.Name.Length - file_name.Length) + file_name.Substring(prefix.Length);
                found.Add(new IncludedFile(name, file.RawLine, file.Metadata, file.Options));
                originals.Add(file);
            }
            raw = originals.ToArray();
            return found.ToArray();
        }

        // One chunk per file with metadata, read back by MetadataParser.ParseFromString.
        public string[] GetEmbeddedConfigMetadata(IncludedFile[] files)
        {
            List<string> chunks = new List<string>();
            foreach (IncludedFile file in files)
                if (!string.IsNullOrWhiteSpace(file.Metadata))
                    chunks.Add(file.Name + MetadataParser.Separator + file.Metadata);
            return chunks.ToArray();
        }

        // The text inside each /* */ comment.
        public List<string> GetMultilineCommentedBlocks(string code)
        {
            List<string> blocks = new List<string>();
            foreach (Comment c in find_comments(code))
                if (c.is_block)
                    blocks.Add(c.text);
            return blocks;
        }

        // The text with every "//" comment taken off up to its line's end.
        public string RemoveAllSingleLineComments(string text)
        {
            StringBuilder kept = new StringBuilder();
            int from = 0;
            foreach (Comment c in find_comments(text))
                if (!c.is_block)
                {
                    kept.Append(text, from, c.start - from);
                    from = c.end;
                }
            kept.Append(text, from, text.Length - from);
            return kept.ToString();
        }

        // Every comment of the code as a block.
        public List<ExecutableBlock> ParseExecutableBlocks(string code)
        {
            List<ExecutableBlock> blocks = new List<ExecutableBlock>();
            foreach (Comment c in find_comments(code))
                blocks.Add(to_block(c));
            return blocks;
        }

        // The /* */ comments as blocks; with first_word given, only those whose text starts with it.
        public List<ExecutableBlock> ParseMultilineExecutableBlocks(string code, string first_word)
        {
            List<ExecutableBlock> blocks = new List<ExecutableBlock>();
            foreach (Comment c in find_comments(code))
            {
                if (!c.is_block)
                    continue;
                ExecutableBlock block = to_block(c);
                if (string.IsNullOrEmpty(first_word) || (block.Lines.Length > 0 && block.Lines[0].StartsWith(first_word, StringComparison.OrdinalIgnoreCase)))
                    blocks.Add(block);
            }
            return blocks;
        }

        // One prototype per function-like #define (no space between its name and "("), those named
        // in ignore left out; with include_upper_case false, also those named in capitals (MAX(a, b)).
        // Parameters are untyped and the return type void: CParserUtils completes them.
        public List<FunctionPrototype> ParseMacroFunctionPrototypes(string code, string[] ignore, bool include_upper_case)
        {
            StringBuilder kept = new StringBuilder();
            int from = 0;
            foreach (Comment c in find_comments(code))
            {
                kept.Append(code, from, c.start - from).Append(' ');
                from = c.end;
            }
            kept.Append(code, from, code.Length - from);
            string joined = kept.ToString().Replace("\\\r\n", " ").Replace("\\\n", " ");

            List<FunctionPrototype> prototypes = new List<FunctionPrototype>();
            foreach (string line in split_lines(joined))
            {
                Match match = macro_function.Match(line);
                if (!match.Success)
                    continue;
                string name = match.Groups[1].Value;
                if (Array.IndexOf(ignore ?? new string[0], name) >= 0 || (!include_upper_case && name == name.ToUpperInvariant()))
                    continue;
                List<string> parameters = new List<string>();
                if (match.Groups[2].Value.Trim().Length > 0)
                    foreach (string parameter in match.Groups[2].Value.Split(','))
                        parameters.Add(parameter.Trim());
                prototypes.Add(new FunctionPrototype(name, parameters, match.Groups[3].Value.Trim()));
            }
            return prototypes;
        }

        private ExecutableBlock to_block(Comment c)
        {
            List<string> lines = new List<string>();
            foreach (string line in split_lines(c.text))
            {
                string cleaned = strip_decoration(line);
                if (cleaned.Length > 0)
                    lines.Add(cleaned);
            }
            return new ExecutableBlock(option_parser, lines.ToArray(), c.is_block && c.text.Contains("\n"));
        }

        private static string strip_decoration(string line)
        {
            line = line.Trim();
            return line.StartsWith("*") ? line.Substring(1).Trim() : line;
        }

        private static string[] split_lines(string text)
        {
            return text.Replace("\r\n", "\n").Split('\n');
        }

        // The text of a comment in the rest of an include line: after "//", or inside "/* */".
        private static string comment_text_of(string rest)
        {
            List<Comment> comments = find_comments(rest);
            return comments.Count == 0 ? string.Empty : comments[0].text.Trim();
        }

        private class Comment
        {
            public int start;   // index of the "//" or "/*"
            public int end;     // index just past the comment
            public bool is_block;
            public string text; // without the comment marks
        }

        private static List<Comment> find_comments(string code)
        {
            List<Comment> comments = new List<Comment>();
            int i = 0;
            while (i < code.Length)
            {
                char c = code[i];
                char next = i + 1 < code.Length ? code[i + 1] : '\0';
                if (c == '"' || c == '\'')
                    i = skip_literal(code, i);
                else if (c == '/' && next == '/')
                {
                    int end = code.IndexOf('\n', i);
                    if (end < 0)
                        end = code.Length;
                    comments.Add(new Comment { start = i, end = end, is_block = false, text = code.Substring(i + 2, end - i - 2).TrimEnd('\r') });
                    i = end;
                }
                else if (c == '/' && next == '*')
                {
                    int close = code.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    int end = close < 0 ? code.Length : close + 2;
                    int text_end = close < 0 ? code.Length : close;
                    comments.Add(new Comment { start = i, end = end, is_block = true, text = code.Substring(i + 2, text_end - i - 2) });
                    i = end;
                }
                else
                    i++;
            }
            return comments;
        }

        // Index just past the string or character literal starting at i (or its line's end).
        private static int skip_literal(string code, int i)
        {
            char quote = code[i];
            for (i++; i < code.Length && code[i] != '\n'; i++)
            {
                if (code[i] == '\\')
                    i++;
                else if (code[i] == quote)
                    return i + 1;
            }
            return i;
        }
    }
}
