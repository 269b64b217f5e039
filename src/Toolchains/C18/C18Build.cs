/*
 * Configures the C18 compiler and linker as a BuildTaskBase toolchain. The constructor sets the
 * tool executables and file extensions, and the overrides build each tool's command line. Both
 * argument builders first strip a leading "pic" or "p" from Processor and write the result back,
 * and memory reporting is not implemented.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using HalwayiCore.ToolchainConfiguration;
using elteNo.Toolchains;

namespace elteNo.Toolchains.C18
{
    public class C18Build : BuildTaskBase
    {
        public C18Build()
        {
            _CompilerPath = "mcc18.exe";
            _LinkerPath = "mplink.exe";            
            _LinkerOutputFileExtension = ".cof";
            _ObjectFileExtension = ".o";            
            _MapFileExtension = ".map";
            ToolChainID = "C18";
        }
        protected override String CreateCompilerArgs(String includePaths, String directives, String sourceFile, String depFile, String objFile)
        {
            // The "pic" prefix is checked before a bare "p", so "PIC18F4550" and "P18F4550" both
            // become "18F4550". Because Processor is overwritten, later calls see the stripped
            // name.
            if (Processor.ToLower().StartsWith("pic")) Processor = Processor.Substring(3, Processor.Length - 3);
            else if (Processor.ToLower().StartsWith("p")) Processor = Processor.Substring(1, Processor.Length - 1);
            string args = String.Empty;                        
            // Include arguments arrive in -I form; only occurrences preceded by a quote are
            // rewritten to the /i switch, and the toolchain's own h folder is appended after them.
            includePaths = includePaths.Replace ("\"-I", "\"/i");            
            includePaths = includePaths + "/i\"" + System.IO.Path.Combine (ToolChainRoot, "h") + "\" ";
            args += "-p=" + Processor + " ";
            args += "\"" + sourceFile + "\" ";       
            args += includePaths;
            args += "-fo \"" + objFile + "\" ";            
            args += directives;                                    
            return args;            
        }

        protected override String CreateLinkerArgs(String outputName, String outputFolder, String toolOutputFile, String files, String mapFile)
        {
            if (Processor.ToLower().StartsWith("pic")) Processor = Processor.Substring(3, Processor.Length - 3);
            else if (Processor.ToLower().StartsWith("p")) Processor = Processor.Substring(1, Processor.Length - 1);
            string args = string.Empty;            
            args += "/p" + Processor + " ";
            args += files;
            args += "/o \"" + toolOutputFile + "\" ";
            // The library search folder is lib under ToolChainRoot.
            args += "/l \"" + System.IO.Path.Combine(ToolChainRoot, "lib") + "\" ";
            args += "/u_CRUNTIME ";
            args += "/z__MPLAB_BUILD=1 ";
            args += "/m \"" + mapFile + "\" ";
            return args;
        }

        /// <summary>
        /// Returns false without reading the map, so no memory usage is reported for this
        /// toolchain.
        /// </summary>
        protected override bool LogMemoryConsumption(String mapFile, string linkerOutput)
        {
            return false;
        }
    }
}
