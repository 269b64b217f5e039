/*
 * Output reader of the PIC32 toolchains (C32, xC32); also reads the memory summary of their map
 * file: the lines "Total Program Memory used : 0x.. <bytes> <n>% of 0x<size>" and the same for Data.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using HalwayiCore.ToolchainConfiguration;

namespace HalwayiCore.Transformers
{
    public class C32Transformer : Transformer
    {
        /// <summary>
        /// For "Total Program Memory used : 0x1a0 416 5% of 0x2000", used is the decimal 416 and
        /// size is hex 2000, that is 8192; the first hex number and the percent are matched only
        /// for shape.
        /// </summary>
        private static readonly Regex memory_total = new Regex(
            @"Total\s+(?<kind>Program|Data)\s+Memory\s+used\s*:\s*0x[0-9a-f]+\s+(?<used>\d+)\s+[\d.]+%\s+of\s+0x(?<size>[0-9a-f]+)",
            RegexOptions.IgnoreCase);

        public ToolMemoryConsumptionInfo ParseMemoryConsumptionInformation(string[] map_lines)
        {
            var info = new ToolMemoryConsumptionInfo();
            bool program_found = false, data_found = false;

            // If a map has more than one line of the same kind, the last one wins.
            foreach (string line in map_lines)
            {
                Match m = memory_total.Match(line);
                if (m.Success == false)
                    continue;

                // The used count is read as decimal and the size as hexadecimal. A digit run too
                // long for a long makes the parse throw.
                long used = long.Parse(m.Groups["used"].Value);
                long size = Convert.ToInt64(m.Groups["size"].Value, 16);
                // Kind is matched ignoring case and so is lowered before comparing; any kind that
                // is not Program is Data.
                if (m.Groups["kind"].Value.ToLower() == "program")
                {
                    info.ProgramMemoryConsumed = used;
                    info.ProgramMemoryTotal = size;
                    program_found = true;
                }
                else
                {
                    info.DataMemoryConsumed = used;
                    info.DataMemoryTotal = size;
                    data_found = true;
                }
            }

            // Both summaries must be present. A map file missing either one throws rather than
            // reporting zeros.
            if (program_found == false || data_found == false)
                throw new InvalidDataException("The map file holds no Program and Data memory summary.");
            return info;
        }
    }
}
