/*
 * Sets up the Atollic ARM gcc toolchain. The constructor names the compiler, linker, archiver,
 * objcopy and size tools and the file extensions, enables both the hex and size steps, and sets
 * LinkerReadStdOut to false. The overrides build the compile, link, hex and archive command lines.
 * Memory reporting returns false without reading the map.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using elteNo.Toolchains;
using HalwayiCore.ToolchainConfiguration;
using HalwayiCore.Transformers;

namespace elteNo.Toolchains.Ghost
{
    public class GCCArmAtollicBuild : BuildTaskBase
    {
        public GCCArmAtollicBuild()
        {
            _CompilerPath = "arm-atollic-eabi-gcc.exe";
            _LinkerPath = "arm-atollic-eabi-gcc.exe";
            _ArchiverPath = "arm-atollic-eabi-ar.exe";
            _LibraryFileExtension = ".a";
            _Bin2hexPath = "arm-atollic-eabi-objcopy.exe";
            _SizeUtilPath = "arm-atollic-eabi-size.exe";
            _AssemblyFileExtension = ".s";
            _LinkerOutputFileExtension = ".elf";
            _ObjectFileExtension = ".o";
            _DependencyFileExtension = ".d";
            _MapFileExtension = ".map";
            ToolChainID = "gcc-arm-atollic";
            RunBin2HexTool = true;
            RunSizeUtilTool = true;            
            LinkerReadStdOut = false;
            _DepWalker = new GCCDependencyWalker(new SystemWrapper.IO.FileWrap());
        }
        protected override String CreateCompilerArgs(String includePaths, String directives, String sourceFile, String depFile, String objFile)
        {
            // -fno-diagnostics-show-caret stops gcc from printing the source line and caret under
            // each diagnostic. -MMD -MF writes header dependencies to depFile.
            String args = " -fno-diagnostics-show-caret -c \"" + sourceFile + "\" ";
            args += " -o \"" + objFile + "\" ";
            args += "-MMD -MF\"" + depFile + "\" ";
            if (DebugBuild) args += "-D__DEBUG ";
            args += includePaths;
            args += directives;

            return args;            
        }

        protected override String CreateLinkerArgs(String outputName, String outputFolder, String toolOutputFile, String files, String mapFile)
        {                        
            String args = "-o \"" + toolOutputFile + "\" " + files;
            args += " -o\"" + toolOutputFile + "\" ";            
            // -Wl passes the map option through gcc to the linker, which writes the map to
            // mapFile.
            args += " -Wl,-Map=\"" + mapFile + "\" ";
            return args;
        }

        protected override String CreateBin2HexArgs(String linkerOutputFile)
        {
            String args = "\"" + linkerOutputFile + "\"";
            // objcopy reads the elf and writes Intel hex beside it, so "out\app.elf" gives
            // "out\app.hex".
            String binfile = linkerOutputFile.Replace(".elf",".hex");
            args += " \"" + binfile + "\" -O ihex";
            return args;
        }

        protected override String CreateArchiverArgs(String toolOutputFile, List<String> objectFiles)
        {
            String files = string.Empty;
            foreach (String objectFile in objectFiles)
                files += "\"" + objectFile + "\" ";
            // The r command adds or replaces each quoted object in the archive.
            return "r \"" + toolOutputFile + "\" " + files;
        }

        protected override bool LogMemoryConsumption(String mapFile, string linkerOutput)
        {            
            return false;
        }
    }

}
