/*
 * Sorts the lines a compiler or linker printed into errors, warnings and messages. It reads gcc's
 * "file:line[:col]: error|warning|note: text" and xc8's "file:line:col: Error|Warning|Message: n: text".
 * A tool that failed (non-zero exit code) without a line it can read gives one error holding its output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace HalwayiCore.Transformers
{
    public class ToolMessage
    {
        public string Filename { get; set; }
        public int LineNumber { get; set; }
        public int ColumnNumber { get; set; }
        public string Message { get; set; }
    }

    public class Transformer
    {
        private static readonly Regex tool_line = new Regex(
            @"^(?<file>.+?):(?<line>\d+)(:(?<col>\d+))?:\s*(?<kind>fatal error|error|warning|note|message):\s*(\(?\d+\)?:\s*)?(?<text>.*)$",
            RegexOptions.IgnoreCase);

        public List<ToolMessage> Errors { get; } = new List<ToolMessage>();
        public List<ToolMessage> Warnings { get; } = new List<ToolMessage>();
        public List<ToolMessage> Messages { get; } = new List<ToolMessage>();

        // keep_messages: also gather notes and messages. exit_error: the tool was stopped, which the
        // caller reports itself.
        public virtual void ParseOutput(string[] lines, bool keep_messages, int exit_code, bool exit_error)
        {
            foreach (string raw_line in lines)
            {
                Match m = tool_line.Match(raw_line.TrimEnd('\r'));
                if (m.Success == false)
                    continue;

                var entry = new ToolMessage
                {
                    Filename = m.Groups["file"].Value.Trim(),
                    LineNumber = int.Parse(m.Groups["line"].Value),
                    ColumnNumber = m.Groups["col"].Success ? int.Parse(m.Groups["col"].Value) : 0,
                    Message = m.Groups["text"].Value.Trim()
                };
                string kind = m.Groups["kind"].Value.ToLower();
                if (kind.EndsWith("error"))
                    Errors.Add(entry);
                else if (kind == "warning")
                    Warnings.Add(entry);
                else if (keep_messages)
                    Messages.Add(entry);
            }

            if (exit_code != 0 && exit_error == false && Errors.Count == 0)
            {
                string output = String.Join(" ", lines.Select(l => l.Trim()).Where(l => l.Length > 0));
                Errors.Add(new ToolMessage
                {
                    Filename = String.Empty,
                    Message = output.Length > 0 ? output : "Tool exited with code " + exit_code + "."
                });
            }
        }
    }
}
