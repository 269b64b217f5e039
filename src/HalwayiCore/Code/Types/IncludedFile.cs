/*
 * One #include line of a C file: the file named, the line as written, the text of the comment
 * on that line (its metadata) and the options parsed from it.
 */
using HalwayiCore.Parsers;

namespace HalwayiCore.Code.Types
{
    public class IncludedFile
    {
        public string Name { get; private set; }
        public string RawLine { get; private set; }
        public string Metadata { get; private set; }
        public Option[] Options { get; private set; }

        public IncludedFile(string name, string raw_line, string metadata, Option[] options)
        {
            Name = name;
            RawLine = raw_line;
            Metadata = metadata ?? string.Empty;
            Options = options ?? new Option[0];
        }
    }
}
