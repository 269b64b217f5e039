/*
 * Reads the comments of C source text (see CFileParser).
 */
using System.Collections.Generic;

namespace HalwayiCore.Parsers
{
    public interface ICFileParser
    {
        List<ExecutableBlock> ParseExecutableBlocks(string code);

        List<ExecutableBlock> ParseMultilineExecutableBlocks(string code, string first_word);
    }
}
