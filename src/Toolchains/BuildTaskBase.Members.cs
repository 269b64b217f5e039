/*
 * The rest of BuildTaskBase: the tool command lines and the memory report, given by each toolchain.
 */
using System;
using System.Collections.Generic;

namespace elteNo.Toolchains
{
  public abstract partial class BuildTaskBase
  {
    // Compiles sourceFile into objFile, a name in the artifacts folder (where the compiler runs);
    // depFile is where a toolchain with a dependency walker writes the dependencies.
    protected abstract string CreateCompilerArgs(string includePaths, string directives, string sourceFile, string depFile, string objFile);

    // Links files (quoted object names, each followed by a space) into toolOutputFile and mapFile.
    protected abstract string CreateLinkerArgs(string outputName, string outputFolder, string toolOutputFile, string files, string mapFile);

    // Turns the linked output into a hex file.
    protected virtual string CreateBin2HexArgs(string linkerOutputFile)
    {
      return "\"" + linkerOutputFile + "\"";
    }

    // Puts the object files into the archive toolOutputFile.
    protected virtual string CreateArchiverArgs(string toolOutputFile, List<string> objectFiles)
    {
      string files = string.Empty;
      foreach (string objectFile in objectFiles)
        files += "\"" + objectFile + "\" ";
      return "r \"" + toolOutputFile + "\" " + files;
    }

    // Logs the memory the linked program takes; true on an error.
    protected abstract bool LogMemoryConsumption(string mapFile, string linkerOutput);
  }
}
