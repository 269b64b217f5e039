/*
 * Configures host gcc as a BuildTaskBase toolchain that links to .exe, uses ar for libraries and
 * uses a gcc-style dependency walker. This class sets no map extension and does not set
 * RunBin2HexTool. Its link command takes no map option, and memory reporting returns false.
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
    public class GCCBuild : BuildTaskBase
    {
        public GCCBuild()
        {
            _CompilerPath = "gcc.exe";
            _LinkerPath = _CompilerPath;
            _ArchiverPath = "ar.exe";
            _LibraryFileExtension = ".a";
            _LinkerOutputFileExtension = ".exe";
            _ObjectFileExtension = ".o";
            _DependencyFileExtension = ".d";
            ToolChainID = "gcc";
            _DepWalker = new GCCDependencyWalker(new SystemWrapper.IO.FileWrap());
        }
        protected override String CreateCompilerArgs(String includePaths, String directives, String sourceFile, String depFile, String objFile)
        { 
            // -x c compiles every source as C whatever its extension; -MMD -MF writes header
            // dependencies to depFile.
            String args = "-x c -c \"" + sourceFile + "\" ";
            args += " -o \"" + objFile + "\" ";
            args += "-MMD -MF\"" + depFile + "\" ";
            if (DebugBuild) args += "-D__DEBUG ";
            args += includePaths;
            args += directives;

            return args;            
        }

        protected override String CreateLinkerArgs(String outputName, String outputFolder, String toolOutputFile, String files, String mapFile)
        {                        
            // files must end with a separator because -o follows it directly; mapFile is not used.
            String args = " " + files;
            args += "-o\"" + toolOutputFile + "\" ";            
            return args;
        }

        protected override String CreateBin2HexArgs(String linkerOutputFile)
        {
            // Returns only the quoted linker output path.
            String args = "\"" + linkerOutputFile + "\"";
            return args;
        }

        protected override String CreateArchiverArgs(String toolOutputFile, List<String> objectFiles)
        {
            String files = string.Empty;
            foreach (String objectFile in objectFiles)
                files += "\"" + objectFile + "\" ";
            return "r \"" + toolOutputFile + "\" " + files;
        }

        protected override bool LogMemoryConsumption(String mapFile, string linkerOutput)
        {            
            return false;
        }
    }
}
