/*
 * Drives the PIC32 gcc toolchain. The constructor names the compiler, which also serves as linker,
 * plus the bin2hex and archiver tools. It fixes the file extensions, sets RunBin2HexTool and
 * supplies a gcc-style dependency walker. The overrides build the compile, link, hex and archive
 * command lines, and LogMemoryConsumption reads the linker map to log data and program memory use.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using HalwayiCore.ToolchainConfiguration;
using elteNo.Toolchains;
using HalwayiCore.Transformers;

namespace elteNo.Toolchains.C32
{
    public class C32Build : BuildTaskBase
    {
        public C32Build()
        {
            _CompilerPath = "pic32-gcc.exe";
            _LinkerPath  = _CompilerPath;
            _Bin2hexPath = "pic32-bin2hex.exe";
            _ArchiverPath = "pic32-ar.exe";
            _LibraryFileExtension = ".a";
            _LinkerOutputFileExtension = ".elf";
            _ObjectFileExtension = ".o";
            _DependencyFileExtension = ".d";
            _MapFileExtension = ".map";
            ToolChainID = "c32";
            RunBin2HexTool = true;
            _DepWalker = new GCCDependencyWalker(new SystemWrapper.IO.FileWrap());
        }
        protected override String CreateCompilerArgs(String includePaths, String directives, String sourceFile, String depFile, String objFile)
        {                                    
            // Strips "pic" or "p" from Processor and stores it back, so "PIC32MX460F512L" becomes
            // "32MX460F512L". CreateLinkerArgs does no stripping and uses whatever Processor holds
            // when it runs.
            if (Processor.ToLower().StartsWith("pic")) Processor = Processor.Substring(3, Processor.Length - 3);
            else if (Processor.ToLower().StartsWith("p")) Processor = Processor.Substring(1, Processor.Length - 1);
            String args = "-mprocessor=" + Processor + " -O4 -x c -c \"" + sourceFile + "\" ";            
            args += " -o \"" + objFile + "\" ";            
            // -MMD with -MF writes a make-style list of user header dependencies to depFile, which
            // carries the .d extension set in the constructor.
            args += "-MMD -MF\"" + depFile + "\" ";
            if (DebugBuild) args += "-D__DEBUG ";
            args += "-g ";
            args += includePaths;
            args += directives;
                                    
            return args;            
        }

        protected override String CreateLinkerArgs(String outputName, String outputFolder, String toolOutputFile, String files, String mapFile)
        {                                                
            string args = string.Empty;
            // files is appended directly before -o, so it must end with a separator. The -Wl
            // options that follow are comma-joined and passed to the linker: two library folders
            // and the map file path.
            args = "-mprocessor=" + Processor + " " + files;
            args += "-o\"" + toolOutputFile + "\" ";
            args += "-Wl,-L\"" + System.IO.Path.Combine(ToolChainRoot, "lib") + "\"";
            args += ",-L\"" + System.IO.Path.Combine(ToolChainRoot, "pic32mx\\lib") + "\"";            
            args += ",-Map=\"" + mapFile + "\"";              
            return args;
        }

        protected override String CreateBin2HexArgs(String linkerOutputFile)
        {
            String args = "\"" + linkerOutputFile + "\"";
            return args;
        }

        protected override String CreateArchiverArgs(String toolOutputFile, List<String> objectFiles)
        {
            string files = string.Empty;
            foreach (string objectFile in objectFiles)
                files += "\"" + objectFile + "\" ";

            // The r command inserts or replaces each quoted object in the output library, e.g. r
            // "lib.a" "a.o" "b.o".
            return "r \"" + toolOutputFile + "\" " + files;
        }

        protected override bool LogMemoryConsumption(String mapFile, string linkerOutput)
        {
            // Returns false once the map is read and both lines are logged; any failure reading or
            // parsing the map is logged as an error and returns true.
            try
            {                
                LogMessage("    " + OutputName, MessageImportance.High);

                C32Transformer transformer = new C32Transformer();
                ToolMemoryConsumptionInfo mInfo = transformer.ParseMemoryConsumptionInformation(System.IO.File.ReadAllLines(mapFile));

                // Each figure is right-aligned in seven characters, so 1024 of 32768 at 3% prints
                // "Memory :    1024 /  32768  3%".
                string consumptionInfo = String.Format("Memory : {0,7} /{1,7}  {2}%", mInfo.DataMemoryConsumed, mInfo.DataMemoryTotal, mInfo.DataMemoryPercentConsumed);
                LogMessage("      Data    " + consumptionInfo, MessageImportance.High);
                consumptionInfo = String.Format("Memory : {0,7} /{1,7}  {2}%", mInfo.ProgramMemoryConsumed, mInfo.ProgramMemoryTotal, mInfo.ProgramMemoryPercentConsumed);
                LogMessage("      Program " + consumptionInfo, MessageImportance.High);

            }
            catch (Exception e)
            {                                                
                // The error entry gives the bin2hex tool path as its file, at line and column 1,
                // with the exception message appended.
                Log.LogError("", "", "", "    " + _Bin2hexPath, 1, 1, 1, 1, "Memory Reader Fatal Error : " + e.Message);                
                return true;
            }
            return false;
        }

    }
}
