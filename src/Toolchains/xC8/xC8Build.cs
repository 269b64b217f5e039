/*
 * Configures the XC8 driver, which serves as compiler, linker, hex tool and librarian through
 * different options. Compilation runs --pass1 to produce .p1 intermediates. Linking combines them
 * into the output with a map and a summary, and archiving packs them into an .lpp library. An
 * xC8-specific dependency walker is used, tool output is logged before the base handling, and
 * memory reporting returns false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using elteNo.Toolchains;
using HalwayiCore.ToolchainConfiguration;
using HalwayiCore.Transformers;

namespace elteNo.Toolchains.xC8
{
    public class xC8Build : BuildTaskBase
    {
        public xC8Build()
        {
            _CompilerPath = "xc8.exe";
            _LinkerPath = _CompilerPath;
            _Bin2hexPath = "xc8.exe";
            _ArchiverPath = "xc8.exe";
            _LibraryFileExtension  = ".lpp";
            _LinkerOutputFileExtension = ".cof";
            _ObjectFileExtension = ".p1";
            _DependencyFileExtension = ".d";
            _MapFileExtension = ".map";
            ToolChainID = "xc8";
            _DepWalker = new xC8DependencyWalker(new SystemWrapper.IO.FileWrap());
        }
        protected override String CreateCompilerArgs(String includePaths, String directives, String sourceFile, String depFile, String objFile)
        {            
            // Strips "pic" or "p" into Processor for --chip, so "PIC18F46K22" becomes "18F46K22".
            // CreateArchiverArgs does not strip, so it uses whatever Processor holds when it runs.
            if (Processor.ToLower().StartsWith("pic")) Processor = Processor.Substring(3, Processor.Length - 3);
            else if (Processor.ToLower().StartsWith("p")) Processor = Processor.Substring(1, Processor.Length - 1);
            String args = String.Empty;
            args += "--pass1 \"" + sourceFile + "\" ";
            // -o and the object path sit inside one quoted argument, so a path with spaces reaches
            // the compiler as a single option.
            args += "\"-o" + objFile + "\" -Q -P ";
            args += "--chip=" + Processor + " ";
            args += "--runtime=default -N255 -g --asmlist ";
            args += "--opt=all ";
            // The three format options make errors, warnings and messages print as
            // file:line:column followed by kind, number and text.
            args += "\"--errformat=%f:%l:%c: Error: %n: %s\" ";
            args += "\"--warnformat=%f:%l:%c: Warning: %n: %s\" ";
            args += "\"--msgformat=%f:%l:%c: Message: %n: %s\" ";
            // The same double, float and parser settings appear in CreateLinkerArgs; changing only
            // one side gives compile and link different settings.
            args += "--double=32 --float=32 --errata=all --parser=lean ";
            args += includePaths;
            args += directives;                                    
            
            return args;            
        }

        protected override String CreateLinkerArgs(String outputName, String outputFolder, String toolOutputFile, String files, String mapFile)
        {
            if (Processor.ToLower().StartsWith("pic")) Processor = Processor.Substring(3, Processor.Length - 3);
            else if (Processor.ToLower().StartsWith("p")) Processor = Processor.Substring(1, Processor.Length - 1);
            String args = String.Empty;
            args += "-o\"" + toolOutputFile + "\" ";
            args += "-m\"" + mapFile + "\" ";
            args += "--summary=default,-psect,-class,+mem,-hex ";
            args += "--output=elf,-inhx032,default ";
            // files is trimmed and followed by exactly one space, so the object list never runs
            // into -q.
            args += files.Trim() + " ";
            args += "-q ";
            args += "--chip=" + Processor +  " ";
            args += "-P --runtime=default,+clear,+init,-keep,+osccal,-download,-resetbits,-stackcall,-config,+clib,+plib ";
            args += "--opt=default,+asm,-debug,-speed,+space,9 ";
            args += "--warn=0 ";
            args += "-N255 --cci -Bsmall --double=32 --float=32 --addrqual=ignore -g --asmlist ";            
            args = args ?? "";
            args += "\"--errformat=%f:%l:%c: Error: %n: %s\" ";
            args += "\"--warnformat=%f:%l:%c: Warning: %n: %s\" ";
            args += "\"--msgformat=%f:%l:%c: Message: %n: %s\" "; 
            args += "--parser=lean ";

            return args;
        }

        protected override String CreateArchiverArgs(String toolOutputFile, List<String> objectFiles)
        {
            String args = string.Empty;                        
            args += "--chip=" + Processor + " ";
            // --output=lpp builds the library in the format that matches the .lpp extension set in
            // the constructor.
            args += "--output=lpp -Q -o\"" + toolOutputFile + "\" ";
            foreach (var objectFile in objectFiles)            
                args += "\"" + objectFile + "\" ";
            
            // Trim drops the trailing space left after the last object.
            return args.Trim();
        }

        protected override void LogToolOutput(string output, string source, int exit_code, bool terminated_normally)
        {            
            // Only output with visible text is logged, unformatted and at Normal importance,
            // before the base class handles the same output.
            if (!String.IsNullOrEmpty(output) && !String.IsNullOrWhiteSpace(output))
                LogMessageWithoutFormatting($"{source} Tool Output: {Environment.NewLine}{output}{Environment.NewLine}", MessageImportance.Normal);            
            base.LogToolOutput(output, source, exit_code, terminated_normally);
        }

        protected override bool LogMemoryConsumption(String mapFile, string linkerOutput)
        {
            // Returns false without reading the map, so this toolchain logs no memory summary.
            return false;
        }
    }
}
