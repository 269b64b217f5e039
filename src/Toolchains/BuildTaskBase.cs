using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using elteNo.Utils;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using HalwayiCore.Transformers;

namespace elteNo.Toolchains
{
  // Provides an interface for compiling programs with an external toolchain and
  // linking them into an executable or a library.
  public partial class BuildTaskBase : Task, ICancelableTask
  {
    #region Constants
    /// <summary>
    /// Separator placed between the inherited PATH and the toolchain root in SetupToolProcess.
    /// </summary>
    protected const string ENV_VAR_DELIMITER = ";";
    #endregion

    #region Properties
    /// <summary>
    /// Tool paths are relative to ToolChainRoot: SetupToolProcess combines them with it, and
    /// FindToolChainRoot probes each candidate root for _CompilerPath. The constructor leaves them
    /// unset, so they must hold values before Execute runs.
    /// </summary>
    protected string _CompilerPath { get; set; }
    protected string _LinkerPath { get; set; }
    protected string _Bin2hexPath { get; set; }
    protected string _ArchiverPath { get; set; }
    protected string _SizeUtilPath { get; set; }
    /// <summary>
    /// When true, CompileFiles runs up to MaximumParallelRuns compilers at once; when false, it
    /// runs one at a time.
    /// </summary>
    protected bool _CompileParallel { get; set; }
    /// <summary>
    /// Set by Cancel and polled by the compile loop, RunTool and Execute to stop work and kill
    /// running tools.
    /// </summary>
    protected bool _TaskCancelled { get; set; }
    protected string _LibraryFileExtension { get; set; }
    protected string _LinkerOutputFileExtension { get; set; }
    protected string _ObjectFileExtension { get; set; }
    protected string _DependencyFileExtension { get; set; }
    protected string _MapFileExtension { get; set; }
    /// <summary>
    /// Root folder chosen by FindToolChainRoot; it is null when no candidate holds the compiler.
    /// </summary>
    protected string ToolChainRoot { get; set; }
    /// <summary>
    /// Used in log headings and as the base name of the saved settings files, such as the
    /// .directives and .linker_args files.
    /// </summary>
    protected string ToolChainID { get; set; }
    /// <summary>
    /// Both tools only run after an executable is linked; without the size tool,
    /// LogMemoryConsumption reports memory use instead.
    /// </summary>
    protected bool RunBin2HexTool { get; set; }
    protected bool RunSizeUtilTool { get; set; }
    /// <summary>
    /// Optional; when null, each non-assembly source is queued for compiling on every build,
    /// because no dependency check can mark it current.
    /// </summary>
    protected DependencyWalkerBase _DepWalker { get; set; }
    /// <summary>
    /// ParseCompilerOutput instantiates this type through Activator, so it must derive from
    /// Transformer and have a public parameterless constructor.
    /// </summary>
    protected Type _Transformer { get; set; }
    /// <summary>
    /// Compared with Path.GetExtension of each source; matching sources are rebuilt by timestamp
    /// alone, ignoring the dependency walker and settings changes.
    /// </summary>
    protected string _AssemblyFileExtension { get; set; }
    /// <summary>
    /// Passed to RunLinker as read_stdout; when false, only the linker's standard error is
    /// captured.
    /// </summary>
    protected bool LinkerReadStdOut { get; set; }
    #endregion


    #region Inputs
    /// <summary>
    /// Converted to a list of paths by BuildUtils.FormatSourceFilesToList; each source is expected
    /// to give one object file in ArtifactsFolder.
    /// </summary>
    [Required]
    public ITaskItem[] SourceFiles { get; set; }

    /// <summary>
    /// Receives the object, dependency and per-source log files and the saved compile settings, and
    /// is the working directory for the compilers, linker and archiver.
    /// </summary>
    [Required]
    public string ArtifactsFolder { get; set; }

    [Required]
    public string[] IncludePaths { get; set; }

    /// <summary>
    /// Receives the linked output, map file, linker log and saved linker args, and is the working
    /// directory for the hex and size tools.
    /// </summary>
    [Required]
    public string BinFolder { get; set; }

    [Required]
    public string OutputName { get; set; }

    [Required]
    public bool DebugBuild { get; set; }

    [Required]
    public string Processor { get; set; }

    [Required]
    public bool CreateExecutable { get; set; }

    /// <summary>
    /// Candidates are tried in array order; the first that contains _CompilerPath becomes
    /// ToolChainRoot.
    /// </summary>
    [Required]
    public string[] PossibleToolChainRootPaths { get; set; }

    /// <summary>
    /// Milliseconds a single tool run may take before it is killed and marked as not terminated
    /// normally.
    /// </summary>
    [Required]
    public int ToolBinariesTimeoutPeriod { get; set; }

    /// <summary>
    /// Number of concurrent compiler processes when _CompileParallel is set.
    /// </summary>
    [Required]
    public int MaximumParallelRuns { get; set; }

    /// <summary>
    /// Base for the relative paths shown in log messages; Execute lowercases it first.
    /// </summary>
    [Required]
    public string ProjectRoot { get; set; }

    public string PreprocessorDirectives { get; set; }

    /// <summary>
    /// FormatExtraToolArgs splits these strings into a list, which is printed and compared with the
    /// saved copy, and a trailing part that is appended after the generated command line.
    /// </summary>
    public string LinkerArgs { get; set; }

    public string CompilerArgs { get; set; }

    #endregion

    #region Constructor
    /// <summary>
    /// Defaults: parallel compiling, no hex or size tool, C32Transformer as the output parser, an
    /// empty assembly extension, and captured linker standard output.
    /// </summary>
    public BuildTaskBase()
    {
      RunBin2HexTool = false;
      RunSizeUtilTool = false;
      _CompileParallel = true;
      _TaskCancelled = false;
      _Transformer = typeof(C32Transformer);
      _AssemblyFileExtension = String.Empty;
      LinkerReadStdOut = true;
    }
    #endregion

    #region Methods

    #region Task Execution Steps
    /// <summary>
    /// Executes the task
    /// </summary>
    /// <returns>
    /// Returns true if successful, false if the task generates errors.
    /// </returns>
    public override bool Execute()
    {
      // The lowercased root is the base for ConvertPathToRelative in every log line that shows a
      // path.
      ProjectRoot = ProjectRoot.ToLower();
      // If no candidate root holds the compiler, the task stops before any file is written.
      ToolChainRoot = FindToolChainRoot();
      if (ToolChainRoot == null)
      {
        Log.LogError("", // error code subcategory 
                        "", // error code, if any
                        "", // help keyword that can be used to seek help for this error
                        "    " + ToolChainID + " Tool Chain", // file containing the error
                        1, // line containing the error 
                        1, // column containing the error
                        1, // ending line containing the error
                        1, // ending column containing the error
                        "Could not find toolchain binaries in provided paths."); // human-readable description     
        return false;
      }

      // Sanitise and format input data
      ArtifactsFolder = ArtifactsFolder.Replace(@"\\", @"\");
      // Each pair of backslashes is collapsed to one before the folders are combined into file
      // paths.
      BinFolder = BinFolder.Replace(@"\\", @"\");

      // These exact sequences are compared with, and later saved to, the settings files in
      // CompileFiles.
      List<string> files_to_compile = BuildUtils.FormatSourceFilesToList(SourceFiles);
      String[] directives = BuildUtils.FormatDirectivesToList(PreprocessorDirectives).ToArray();
      List<string> include_paths = BuildUtils.FormatPathsToList(IncludePaths, String.Empty);

      // Compiling

      bool compilerErrors = CompileFiles(files_to_compile,
                                         include_paths,
                                         ArtifactsFolder,
                                         _ObjectFileExtension,
                                         _DependencyFileExtension,
                                         _AssemblyFileExtension,
                                         directives,
                                         _CompileParallel);

      // Cancellation is checked before the error result, because CompileFiles also returns true
      // when cancelled; an aborted build is therefore reported with a warning.
      if (_TaskCancelled)
      {
        LogWarning(string.Empty, 0, 0, "Build aborted.");
        return false;
      }

      // Linking is skipped whenever any source failed to compile.
      if (compilerErrors)
        return false;

      // Linking

      bool linkerErrors;

      // Both link methods receive the source list and derive the object names from it with
      // CreateObjectFileList.
      if (CreateExecutable)
        linkerErrors = LinkAndCreateExecutable(files_to_compile, ArtifactsFolder, OutputName, BinFolder);
      else
        linkerErrors = LinkAndCreateLibrary(files_to_compile, ArtifactsFolder, OutputName, BinFolder);

      if (_TaskCancelled)
      {
        LogWarning(string.Empty, 0, 0, "Build aborted.");
        return false;
      }

      // The link methods return true on errors, so the result is inverted for MSBuild.
      return !linkerErrors;
    }

    #region Link & Bin2Hex

    /// <summary>
    /// Links the objects into outputName plus _LinkerOutputFileExtension in outputFolder, then
    /// optionally runs the hex tool, then reports memory use. Returns true when an error was
    /// logged, and false on success, an up-to-date skip or cancellation; the memory report's result
    /// is returned last.
    /// </summary>
    protected virtual bool LinkAndCreateExecutable(List<string> filesToLink,
                                                   string objectFilesFolder,
                                                   string outputName,
                                                   string outputFolder)
    {
      // Object names are bare file names; the linker runs with objectFilesFolder as its working
      // directory, so the names resolve there.
      List<string> objectFiles = CreateObjectFileList(filesToLink);
      string fileExtension = _LinkerOutputFileExtension;

      string outputFile = Path.Combine(outputFolder, outputName + fileExtension);

      // The saved linker args are compared and overwritten before the up-to-date check, so the
      // file holds the args of the latest run.
      var linker_args = BuildUtils.FormatExtraToolArgs(LinkerArgs, out var post_linker_args);
      print_extra_args("Linker", linker_args);
      var linker_args_backup_file = Path.Combine(outputFolder, ToolChainID + ".linker_args");
      var compile_env_changed = have_tool_args_changed(linker_args, linker_args_backup_file);
      File.WriteAllLines(linker_args_backup_file, linker_args);

      // Linking is skipped only when the output exists, is newer than each object, and the extra
      // linker args match the saved ones; false here means no error.
      if (IsOutputUpToDate(objectFiles, outputFile, objectFilesFolder) && !compile_env_changed)
        return false;

      // Link
      LogMessage(ToolChainID + " Linking:", MessageImportance.High);
      LogMessage("  " + BuildUtils.ConvertPathToRelative(outputFile, ProjectRoot), MessageImportance.High);

      // Builds a space-separated list of quoted object names, such as "a.o" "b.o", so names with
      // spaces stay single arguments.
      string files = string.Empty;
      foreach (var obj_file in objectFiles)
        files += "\"" + obj_file + "\" ";
      var map_file = Path.Combine(outputFolder, outputName + _MapFileExtension);
      // Derived tasks assemble the command line; the trailing args from FormatExtraToolArgs are
      // appended after it, so they come last.
      var linker_args_string = CreateLinkerArgs(outputName, outputFolder, outputFile, files, map_file).Trim();
      linker_args_string += post_linker_args;
      string linkerOutput;
      int exitCode;
      bool terminated_normally;

      try
      {
        // A failure to start is raised as ToolExecutionException and logged against the linker
        // path.
        linkerOutput = RunLinker(linker_args_string, objectFilesFolder, out exitCode, out terminated_normally);
      }
      catch (ToolExecutionException toolException)
      {
        LogError(_LinkerPath,  // file name
                  1,                 // line number
                  1,                 // column number
                 "Linker Fatal Error : " + toolException.Message);
        return true;
      }
      // A cancelled run returns false here; Execute sees the flag and logs the abort.
      if (_TaskCancelled)
        return false;

      var dump_filename = outputName + ".linker.log";
      dump_filename = Path.Combine(outputFolder, dump_filename);
      // The linker log is written and the output parsed even when the linker failed or timed out.
      log_linker_output(objectFiles, linker_args, dump_filename, linkerOutput, exitCode, terminated_normally);


      // A normal exit with a non-zero code is an error whose details were already logged from the
      // tool output. After a timeout the output file is checked: if any object is newer, the link
      // produced nothing new and an error is logged; otherwise the run continues.
      if (exitCode != 0 && terminated_normally)
        return true;
      else if (terminated_normally == false)
      {
        if (is_linker_output_outdated(outputFile, objectFiles, objectFilesFolder))
        {
          LogError(outputFile,                  // file name
                   1,                            // line
                   1,                            // column
                   "Tool failed to produce new output in stipulated timerframe.");
          return true;
        }
      }

      if (RunBin2HexTool)
      {
        // The hex name swaps the linker extension for .hex; for example, bin/app.elf becomes
        // bin/app.hex.
        string hexFile = outputFile.Replace(fileExtension, ".hex");

        LogMessage("  " + BuildUtils.ConvertPathToRelative(hexFile, ProjectRoot), MessageImportance.High);
        linker_args_string = CreateBin2HexArgs(outputFile);

        try
        {
          // linkerOutput and exitCode are reused, so when the hex tool runs, the memory report
          // below receives the hex tool's output.
          linkerOutput = RunBin2Hex(linker_args_string, out exitCode, out terminated_normally);
        }
        catch (ToolExecutionException toolException)
        {
          LogError(_Bin2hexPath,  // file name
                    1,                 // line number
                    1,                 // column number
                   "Bin2Hex Fatal Error : " + toolException.Message);
          return true;
        }

        if (_TaskCancelled)
          return false;

        LogToolOutput(linkerOutput, _Bin2hexPath, exitCode, terminated_normally);

        if (exitCode != 0 && terminated_normally)
          return true;
        else if (terminated_normally == false)
        {
          // A timed-out hex conversion is judged the same way as the link, comparing the hex file
          // with the objects.
          if (is_linker_output_outdated(hexFile, objectFiles, objectFilesFolder))
          {
            LogError(hexFile,                     // file name
                     1,                            // line
                     1,                            // column
                     "Tool failed to produce new output in stipulated timerframe.");
            return true;
          }
        }
      }

      // The size tool's report is used when that tool is enabled; otherwise the map file and the
      // last tool output go to LogMemoryConsumption.
      if (RunSizeUtilTool)
        return LogMemoryFromSizeUtility(outputFile);
      else
        return LogMemoryConsumption(map_file, linkerOutput);
    }

    /// <summary>
    /// Writes the linker args, object list and raw output to the dump file, replacing any earlier
    /// one, then turns the output into MSBuild diagnostics.
    /// </summary>
    private void log_linker_output(
      List<string> object_files,
      List<string> linker_args,
      string dump_file,
      string tool_output,
      int exit_code,
      bool terminated_normally)
    {
      var dump_content = new List<string>();
      dump_content.Add("------------- Linker Args --------------");
      dump_content.AddRange(linker_args);
      dump_content.Add("");
      dump_content.Add("------------ Object Files --------------");
      dump_content.AddRange(object_files);
      dump_content.Add("");
      dump_content.Add("-------------- " + ToolChainID + " output (errors and warnings) --------------");
      dump_content.Add(tool_output);

      File.WriteAllLines(dump_file, dump_content);

      LogToolOutput(tool_output, _LinkerPath, exit_code, terminated_normally);
    }

    /// <summary>
    /// True when any object is newer than the output, meaning the tool did not rewrite it. An empty
    /// object list gives false, and a missing output reads as a very old time, so it counts as
    /// outdated whenever an object exists.
    /// </summary>
    private bool is_linker_output_outdated(string output_file, List<string> object_files, string object_files_folder)
    {
      DateTime outputFileDate = File.GetLastWriteTime(output_file);
      foreach (var object_file in object_files)
        if (outputFileDate < File.GetLastWriteTime(Path.Combine(object_files_folder, object_file)))
          return true;
      return false;
    }


    /// <summary>
    /// Archives the objects into outputName plus _LibraryFileExtension. Unlike the executable path,
    /// it compares no saved args, so timestamps alone decide the skip. Returns true on errors, and
    /// false on success, skip or cancellation.
    /// </summary>
    protected virtual bool LinkAndCreateLibrary(
      List<string> filesToLink,
      string objectFilesFolder,
      string outputName,
      string outputFolder)
    {
      List<string> objectFiles = CreateObjectFileList(filesToLink);
      string archiveFile = Path.Combine(outputFolder, outputName + _LibraryFileExtension);
      if (IsOutputUpToDate(objectFiles, archiveFile, objectFilesFolder))
        return false;

      LogMessage(ToolChainID + " Linking:", MessageImportance.High);
      LogMessage("  " + BuildUtils.ConvertPathToRelative(archiveFile, ProjectRoot), MessageImportance.High);

      // Derived tasks build the archiver command line from the archive path and the bare object
      // names; the archiver runs in objectFilesFolder.
      var args = CreateArchiverArgs(archiveFile, objectFiles);
      try
      {
        int exitCode = 0;
        bool terminated_normally;
        var output = RunArchiver(args, objectFilesFolder, out exitCode, out terminated_normally);

        if (_TaskCancelled)
          return false;

        LogToolOutput(output, _ArchiverPath, exitCode, terminated_normally);

        if (exitCode != 0 && terminated_normally)
          return true;
        else if (terminated_normally == false)
        {
          if (is_linker_output_outdated(archiveFile, objectFiles, objectFilesFolder))
          {
            LogError(archiveFile,                  // file name
                     1,                            // line
                     1,                            // column
                     "Tool failed to produce new output in stipulated timerframe.");
            return true;
          }
        }
      }
      catch (ToolExecutionException toolException)
      {
        // Only the archiver's file name is used as the error location here.
        LogError(Path.GetFileName(_ArchiverPath), // file name
                 1,                 // line number
                 1,                 // column number
                 "Archiver Fatal Error : " + toolException.Message);
        return true;
      }

      return false;
    }
    #endregion

    #region Log Memory

    /// <summary>
    /// Runs the size tool on the linked file and logs each non-empty output line up to its last
    /// tab. It returns false on every path, so its report adds no error result.
    /// </summary>
    protected virtual bool LogMemoryFromSizeUtility(string executable_file)
    {
      string args = CreateSizeUtilArgs(executable_file);
      int exitCode;
      bool terminated_normally;
      string output = RunSizeUtil(args, out exitCode, out terminated_normally);
      // Line endings are normalised to \n and empty lines dropped, so a header line and one data
      // line give two entries.
      string[] memory_regions = output.Replace(Environment.NewLine, "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
      if (memory_regions.Length == 0)
        return false;
      LogMessage("\n  Size", MessageImportance.High);
      foreach (string region in memory_regions)
      {
        // Drops the text after the last tab; for example, "100\t20\t8\tapp.elf" is logged as
        // "100\t20\t8".
        var info = region.Substring(0, region.LastIndexOf('\t'));
        LogMessage("  " + info, MessageImportance.High);
      }

      return false;
    }

    protected virtual string CreateSizeUtilArgs(string linker_output_file)
    {
      // The path is quoted so spaces survive; RunTool trims the leading space.
      return " \"" + linker_output_file + "\"";
    }
    protected virtual string RunSizeUtil(string args, out int exitCode, out bool terminated_normally)
    {
      // The size tool runs from BinFolder with its standard output captured.
      return RunTool(args, _SizeUtilPath, out exitCode, BinFolder, out terminated_normally, true);
    }
    /// <summary>
    /// Checks whether the (linked) output file is newer than the object files linked into it.
    /// </summary>
    protected virtual bool IsOutputUpToDate(List<string> inputFiles, string outputFile, string input_files_root_folder)
    {
      if (File.Exists(outputFile) == false)
        return false;

      foreach (var input_file in inputFiles)
      {
        var complete_input_file_path = Path.Combine(input_files_root_folder, input_file);
        DateTime inputFileDate = File.GetLastWriteTime(complete_input_file_path);
        DateTime outputFileDate = File.GetLastWriteTime(outputFile);
        if ( !File.Exists(complete_input_file_path) || (inputFileDate > outputFileDate))
          return false;
      }

      return true;
    }


    /// <summary>
    /// Maps each source to its object by base name; for example, src/uart.c gives uart plus
    /// _ObjectFileExtension. Path.Combine with one argument returns that argument unchanged.
    /// </summary>
    protected virtual List<string> CreateObjectFileList(List<string> filesToLink)
    {
      List<string> objectFiles = new List<string>(filesToLink.Count);
      foreach (string file in filesToLink)
        objectFiles.Add(System.IO.Path.Combine(Path.GetFileNameWithoutExtension(file) + _ObjectFileExtension));
      return objectFiles;
    }

    /// <summary>
    /// Returns the first candidate root that holds the compiler, or null when none does.
    /// </summary>
    protected virtual string FindToolChainRoot()
    {
      foreach (var path in PossibleToolChainRootPaths)
      {
        if (File.Exists(Path.Combine(path, _CompilerPath)))
          return path;
      }
      return null;
    }

    #endregion

    #endregion

    #region Execution Step Utility Methods

    #region Compiling
    /// <summary>
    /// Compiles the outdated sources with a bounded pool of compiler processes, and returns true
    /// when any compile failed or the build was cancelled. Any change in the saved settings forces
    /// every non-assembly source to recompile.
    /// </summary>
    protected virtual bool CompileFiles(
           List<string> files_to_compile,
           List<string> include_paths,
           string destinationFolder,           // The same as the artifacts folder
           string objectFileExtension,
           string dependencyFileExtension,
           string assembly_file_extension,
           string[] preprocessor_directives,
           bool run_parallel)
    {
      // Preprocess
      string include_paths_args = BuildUtils.CreateIncludePathsArgs(include_paths);
      // The directive and include path args are built once and shared by every job's command line.
      var preprocessor_directives_args = BuildUtils.CreatePreprocessorDirectiveArgs(preprocessor_directives, true);
      var extraCompilerArgs = BuildUtils.FormatExtraToolArgs(CompilerArgs, out var post_compiler_args);
      var directives_backup_file = Path.Combine(destinationFolder, ToolChainID + ".directives");
      var directives_changed = have_preprocessor_directives_changed(preprocessor_directives, directives_backup_file);
      var compiler_args_backup_file = Path.Combine(destinationFolder, ToolChainID + ".compiler_args");
      var compiler_args_changed = have_tool_args_changed(extraCompilerArgs, compiler_args_backup_file);
      var include_paths_backup_file = Path.Combine(destinationFolder, ToolChainID + ".paths");
      var include_paths_changed = have_include_paths_changed(include_paths, include_paths_backup_file);

      // A change in any one of the three saved settings is enough to force a rebuild.
      bool compile_env_changed = compiler_args_changed || directives_changed || include_paths_changed;

      var filesToCompile = FindOutdatedFilesAndCreateCompilerJobs(
        files_to_compile,
        preprocessor_directives_args,
        include_paths_args,
        post_compiler_args,
        compile_env_changed,
        destinationFolder,
        objectFileExtension,
        dependencyFileExtension,
        assembly_file_extension);

      LogMessage("", MessageImportance.High);

      print_directives(preprocessor_directives);
      print_include_paths(include_paths);
      print_source_file_list(files_to_compile);
      print_extra_args("Compiler", extraCompilerArgs);

      // The outdated list is printed only when there is work; with an empty queue, the loop below
      // starts no compiler.
      if (filesToCompile.Count > 0)
      {
        print_outdated_files(filesToCompile, files_to_compile.Count);
        LogMessage(ToolChainID + " compiling\n", MessageImportance.High);
      }

      int numberOfCompilers;
      List<CompilerFileJob> activeCompilerJobs = new List<CompilerFileJob>();
      int compilerErrors = 0;

      // Each job keeps a copy of the settings so that its dump file can list them once it
      // finishes.
      foreach (CompilerFileJob compilerJob in filesToCompile)
      {
        compilerJob.Directives = preprocessor_directives;
        compilerJob.IncludePaths = include_paths;
        compilerJob.CompilerArguments = extraCompilerArgs.ToArray();
      }

      numberOfCompilers = run_parallel ? MaximumParallelRuns : 1;

      // Runs until the queue and the active list are both empty, or the task is cancelled. Each
      // pass fills the active list up to the limit, collects finished or timed-out jobs, logs them
      // and sleeps 10 ms. For example, 5 files with a limit of 2 start 2 compilers, and a new one
      // starts as each finishes.
      while ((filesToCompile.Count > 0 || activeCompilerJobs.Count > 0) && _TaskCancelled == false)
      {
        if (filesToCompile.Count > 0)
          while (activeCompilerJobs.Count < numberOfCompilers && filesToCompile.Count > 0)
          {
            var job = filesToCompile.Dequeue();
            // Reading starts right after launch so the compiler's stderr pipe is drained while it
            // runs; its standard output is not kept.
            job.Process = StartCompiler(job.Arguments, job.DestinationFolder);
            read_tool_output(job.Process, job.StdError, false);
            job.StartTime = DateTime.Now;
            activeCompilerJobs.Add(job);
          }

        var jobs_done = PollForJobsDone(activeCompilerJobs);
        RemoveCompletedJobs(activeCompilerJobs, jobs_done);
        compilerErrors += LogOutputForCompletedJobs(jobs_done);

        Thread.Sleep(10);
      }
      // On cancel, the running compilers are killed, kill failures are ignored, and failure is
      // reported; the settings files are left as they were.
      if (_TaskCancelled == true)
      {
        foreach (var process in activeCompilerJobs)
        {
          try
          {
            var pro = process.Process;
            while (!pro.HasExited)
              pro.Kill();
          }
          catch (Exception) { }
        }
        return true;
      }

      // The settings are kept once every file compiled with them, so that a build cancelled,
      // stopped or failed midway compiles again with the new settings.
      if (compilerErrors == 0)
      {
        File.WriteAllLines(directives_backup_file, preprocessor_directives);
        File.WriteAllLines(compiler_args_backup_file, extraCompilerArgs);
        File.WriteAllLines(include_paths_backup_file, include_paths);
      }
      // True means at least one job exited non-zero, or timed out without producing a newer
      // object.
      return compilerErrors > 0;
    }


    /// <summary>
    /// Lists the outdated sources, or prints one summary line when the queue length equals the
    /// source count.
    /// </summary>
    private void print_outdated_files(
      Queue<CompilerFileJob> outdated_files,
      int source_files_count)
    {
      if (outdated_files.Count == source_files_count)
        LogMessage("All files are outdated.", MessageImportance.High);
      else
      {
        LogMessage("Outdated Files (" + outdated_files.Count.ToString() + "):", MessageImportance.High);
        foreach (var outdated_file in outdated_files)
          LogMessage("  " + BuildUtils.ConvertPathToRelative(outdated_file.SourceFile, ProjectRoot), MessageImportance.High);
      }
      LogMessage("", MessageImportance.High);
    }

    /// <summary>
    /// Blank or whitespace-only args are not printed, but the heading still appears when the list
    /// has entries.
    /// </summary>
    private void print_extra_args(string label, List<string> extra_args_list)
    {
      if (extra_args_list.Count > 0)
      {
        LogMessage(label + " Args:", MessageImportance.High);
        foreach (var arg in extra_args_list)
          if (!string.IsNullOrEmpty(arg) && !string.IsNullOrWhiteSpace(arg))
            LogMessage("  " + arg, MessageImportance.High);
        LogMessage("", MessageImportance.High);
      }
    }

    private void print_source_file_list(List<string> input_files)
    {
      if (input_files.Count > 0)
      {
        LogMessage("Source Files (" + input_files.Count.ToString() +"):", MessageImportance.High);
        foreach (var input_file in input_files)
          LogMessage("  " + BuildUtils.ConvertPathToRelative(input_file, ProjectRoot), MessageImportance.High);
        LogMessage("", MessageImportance.High);
      }
    }

    private void print_directives(string[] directives)
    {
      if (directives.Length == 0)
        return;

      LogMessage("Directives:", MessageImportance.High);
      foreach (var directive in directives)
        LogMessage("  " + directive, MessageImportance.High);
      LogMessage("", MessageImportance.High);
    }

    private void print_include_paths(List<string> include_paths)
    {
      if (include_paths.Count == 0)
        return;
      LogMessage("Include Paths:", MessageImportance.High);
      foreach (var path in include_paths)
        LogMessage("  " + BuildUtils.ConvertPathToRelative(path, ProjectRoot), MessageImportance.High);

      LogMessage("", MessageImportance.High);
    }

    /// <summary>
    /// Directives and extra args are compared as unordered line sets, while include paths are also
    /// compared by position, so reordering include paths forces a rebuild and reordering directives
    /// does not.
    /// </summary>
    static private bool have_preprocessor_directives_changed(string[] new_directives, string directives_backup_file)
    {
      return have_values_changed(new_directives, directives_backup_file);
    }

    static private bool have_tool_args_changed(List<string> extra_args_list, string compiler_args_backup_file)
    {
      return have_values_changed(extra_args_list, compiler_args_backup_file);
    }

    static private bool have_include_paths_changed(List<string> paths, string backup_file)
    {
      return have_values_changed(paths, backup_file) || have_values_order_changed(paths, backup_file);
    }

    /// <summary>
    /// True when the saved file is missing, the line counts differ, or a saved line is absent from
    /// the current values. Order is ignored: saved A,B against current B,A counts as unchanged.
    /// Duplicates count once: saved A,A against current A,B also counts as unchanged.
    /// </summary>
    static private bool have_values_changed(IEnumerable<string> current_values, string old_values_file)
    {
      if (File.Exists(old_values_file) == false)
        return true;

      string[] old_values = File.ReadAllLines(old_values_file);

      if (old_values.Length != current_values.Count())
        return true;

      for (int i = 0; i < old_values.Length; i++)
        if (current_values.Contains(old_values[i]) == false)
          return true;

      return false;
    }

    /// <summary>
    /// Compares position by position: saved A,B against current B,A counts as a change. A missing
    /// file or a different count also counts as a change.
    /// </summary>
    static private bool have_values_order_changed(IEnumerable<string> current_values, string old_values_file)
    {
      if (File.Exists(old_values_file) == false)
        return true;

      string[] old_values = File.ReadAllLines(old_values_file);

      if (old_values.Length != current_values.Count())
        return true;

      for (int i = 0; i < old_values.Length; i++)
        if (current_values.ElementAt(i) != old_values[i])
          return true;

      return false;
    }

    /// <summary>
    /// For each finished job, writes the source name plus .compiler.log into the artifacts folder
    /// and logs the diagnostics. A job counts as failed when its exit code is non-zero or no new
    /// object appeared, and its process is then disposed.
    /// </summary>
    private int LogOutputForCompletedJobs(List<CompilerFileJob> jobs_done)
    {
      int error_count = 0;
      foreach (var job in jobs_done)
      {
        var file_name = Path.GetFileName(job.SourceFile);
        var dump_filename = file_name + ".compiler.log";
        dump_filename = Path.Combine(job.DestinationFolder, dump_filename);

        var dump_content = new List<string>();
        dump_content.Add("-------------- Directives --------------");
        dump_content.AddRange(job.Directives);
        dump_content.Add("");
        dump_content.Add("------------ Included Paths ------------");
        dump_content.AddRange(job.IncludePaths);
        dump_content.Add("");
        dump_content.Add("------------ Compiler Args -------------");
        dump_content.AddRange(job.CompilerArguments);
        dump_content.Add("");
        dump_content.Add("-------------- " + ToolChainID + " output (errors and warnings) --------------");
        dump_content.Add(job.ToolOutput);

        File.WriteAllLines(dump_filename, dump_content);

        LogToolOutput(job.ToolOutput, job.SourceFile, job.ExitCode, job.TerminatedNormally);

        // ExitCode reads from the Process, so it must be taken before the Dispose below.
        if (job.ExitCode != 0 || job.Error == true)
           error_count++;
        if (job.Error == true)
          LogError(job.SourceFile, 1, 1, "Tool produced no new output in stipulated time frame");
        job.Process.Dispose();
      }
      return error_count;
    }

    /// <summary>
    /// A timed-out tool gets a warning first; then its output is parsed, and errors, warnings and
    /// other messages are logged at the positions the transformer found, with messages at normal
    /// importance.
    /// </summary>
    protected virtual void LogToolOutput(string output, string source, int exit_code, bool terminated_normally)
    {
      if (terminated_normally == false)
        LogWarning(source, 1, 1, "Tool failed to stop in stipulated time frame");

      Transformer t = ParseCompilerOutput(output, exit_code, terminated_normally == false);
      foreach (var compilerError in t.Errors)
      {
        LogError(compilerError.Filename,  // file name
                 compilerError.LineNumber,             // line number
                 compilerError.ColumnNumber,           // column number
                 compilerError.Message);   // Formated error message
      }
      foreach (var issue in t.Warnings)
      {
        LogWarning(issue.Filename, issue.LineNumber, issue.ColumnNumber, issue.Message);
      }
      foreach (var message in t.Messages)
      {
        LogMessage(message.Filename + " " +
          message.LineNumber.ToString() + " " +
          message.ColumnNumber.ToString() + " " +
          message.Message, MessageImportance.Normal);
      }
    }

    /// <summary>
    /// Removes finished jobs so their slots can be refilled in the next pass.
    /// </summary>
    private static void RemoveCompletedJobs(List<CompilerFileJob> parallel_compiler_processes, List<CompilerFileJob> jobs_done)
    {
      foreach (var process in jobs_done)
        parallel_compiler_processes.Remove(process);
    }

    /// <summary>
    /// Collects jobs whose process has exited, and jobs that ran longer than
    /// ToolBinariesTimeoutPeriod ms, which are killed. A killed job is flagged Error when its
    /// object file is older than its source; a missing object reads as a very old time and so flags
    /// the job.
    /// </summary>
    private List<CompilerFileJob> PollForJobsDone(List<CompilerFileJob> parallel_compiler_processes)
    {
      List<CompilerFileJob> jobs_done = new List<CompilerFileJob>();

      foreach (var process in parallel_compiler_processes)
      {
        Process job_process = process.Process;
        if (job_process.HasExited)
        {
          job_process.WaitForExit(); // until its output is all read
          process.ToolOutput = process.StdError.ToString();
          process.TerminatedNormally = true;
          jobs_done.Add(process);
        }
        else if ((DateTime.Now - process.StartTime).TotalMilliseconds > ToolBinariesTimeoutPeriod)
        {
          ForceToolToStop(job_process);
          // The async readers may still be appending, so the buffer is read under the same lock
          // they use.
          lock (process.StdError)
            process.ToolOutput = process.StdError.ToString();
          process.TerminatedNormally = false;
          DateTime outputFileDate = File.GetLastWriteTime(process.OutputFile);
          DateTime inputFileDate = File.GetLastWriteTime(process.SourceFile);
          if (outputFileDate < inputFileDate)
            process.Error = true;
          jobs_done.Add(process);
        }
      }

      return jobs_done;
    }

    /// <summary>
    /// A new transformer is created for each call, so results from different tools stay apart.
    /// Output is split on \n only, so lines can keep a trailing \r. A parse exception is logged as
    /// an error, and the partly filled transformer is still returned.
    /// </summary>
    protected Transformer ParseCompilerOutput(string output, int exit_code, bool exit_error)
    {
      Transformer t = (Transformer) Activator.CreateInstance(_Transformer);
      try
      {
        var lines = output.Split('\n');
        t.ParseOutput(lines, true, exit_code, exit_error);
      }
      catch (Exception ex)
      {
        LogError(string.Empty, // file name
                    0,                 // line number
                    0,                 // column number
                      "Compiler Output parsing failure: " + ex.Message); // message
      }
      return t;
    }

    private static string GetToolOutput(Process job_process)
    {
      string output = job_process.StandardOutput.ReadToEnd() + Environment.NewLine + job_process.StandardError.ReadToEnd();
      return output;
    }

    /// <summary>
    /// Queues one job for each source that needs compiling, in source order. Assembly sources are
    /// skipped only when their object is newer; other sources are skipped only when the settings
    /// are unchanged and the dependency walker reports the object current.
    /// </summary>
    private Queue<CompilerFileJob> FindOutdatedFilesAndCreateCompilerJobs(
      List<string> filesToCompile,
      string directives,
      string includePaths,
      string extra_args,
      bool compile_env_changed,
      string destinationFolder,
      string objectFileExtension,
      string dependencyFileExtension,
      string assembly_file_extension)
    {
      Queue<CompilerFileJob> jobs = new Queue<CompilerFileJob>();

      foreach (string sourceFile in filesToCompile)
      {
        // Dependency and object files are named from the source base name and placed in
        // destinationFolder; only the object's bare name goes on the command line, because the
        // compiler runs in that folder.
        string depFile = Path.Combine(destinationFolder, Path.GetFileNameWithoutExtension(sourceFile) + dependencyFileExtension);       
        string objectFileName = Path.GetFileNameWithoutExtension(sourceFile) + objectFileExtension;
        string objectFilePath = Path.Combine(destinationFolder, objectFileName);

        if (Path.GetExtension(sourceFile)== assembly_file_extension)
        {  
          DateTime inputFileDate = File.GetLastWriteTime(sourceFile);
          DateTime outputFileDate = File.GetLastWriteTime(objectFilePath);
          // Equal times still rebuild, and a missing object reads as a very old time, so its
          // source is compiled.
          if (inputFileDate < outputFileDate)
          {
            continue;
          }
        }

        else if (compile_env_changed == false && _DepWalker != null && _DepWalker.IsOutputFileUptoDate(depFile, objectFilePath))
        {
          continue;
        }

        // The trailing args from FormatExtraToolArgs are appended after the generated command.
        var arguments = CreateCompilerArgs(includePaths, directives, sourceFile, depFile, objectFileName).Trim();
        arguments += extra_args;
        CompilerFileJob newJob = new CompilerFileJob(sourceFile, arguments, destinationFolder);
        // OutputFile holds the full object path, which the timeout check in PollForJobsDone
        // compares with the source.
        newJob.OutputFile = objectFilePath;
        jobs.Enqueue(newJob);
      }

      return jobs;
    }

    /// <summary>
    /// The caller owns the returned process, which LogOutputForCompletedJobs disposes once the job
    /// is logged.
    /// </summary>
    private Process StartCompiler(string args, string working_directory)
    {
      return StartTool(args, _CompilerPath, working_directory);
    }



    #endregion

    #region Tool Execution

    /// <summary>
    /// Starts the tool without waiting and logs its command line at low importance; a false result
    /// from Start raises ToolExecutionException.
    /// </summary>
    private Process StartTool(string args, string toolName, string workingDirectory)
    {
      ProcessStartInfo psi = SetupToolProcess(toolName, ToolChainRoot, workingDirectory);

      psi.Arguments = args.Trim();
      Process toolProcess = new Process();
      toolProcess.StartInfo = psi;

      // Log the toolchain startup
      if (toolProcess.Start() == false)
        throw new ToolExecutionException("Tool Failed to start.");
      LogMessage("  " + psi.FileName + " " + psi.Arguments, MessageImportance.Low);

      return toolProcess;
    }

    /// <summary>
    /// The linker and archiver run in the object folder; the hex and size tools run in BinFolder.
    /// </summary>
    protected virtual string RunLinker(string args, string working_directory, out int exitCode, out bool terminated_normally)
    {
      return RunTool(args, _LinkerPath, out exitCode, working_directory, out terminated_normally, LinkerReadStdOut);
    }

    protected virtual string RunBin2Hex(string args, out int exitCode, out bool terminated_normally)
    {
      return RunTool(args, _Bin2hexPath, out exitCode, BinFolder, out terminated_normally);
    }
    protected virtual string RunArchiver(string args, string working_directory, out int exitCode, out bool terminated_normally)
    {
      return RunTool(args, _ArchiverPath, out exitCode, working_directory, out terminated_normally);
    }

    /// <summary>
    /// Both output streams are redirected, which requires UseShellExecute to be false. When the
    /// environment variable SetToolchainRootToPath has any value, the tool gets this process's PATH
    /// with the toolchain root appended.
    /// </summary>
    private ProcessStartInfo SetupToolProcess(string toolName, string toolRoot, string workingDirectory)
    {
      ProcessStartInfo psi = new ProcessStartInfo();
      psi.CreateNoWindow = true;
      psi.RedirectStandardOutput = true;
      psi.RedirectStandardError = true;
      psi.RedirectStandardInput = false;
      psi.UseShellExecute = false;
      psi.FileName = Path.Combine(toolRoot, toolName);
      psi.WorkingDirectory = workingDirectory;

      if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SetToolchainRootToPath")))
    	  psi.EnvironmentVariables["PATH"] = Environment.GetEnvironmentVariable("PATH") + ENV_VAR_DELIMITER + toolRoot ;

      return psi;
    }

    /// <summary>
    /// Runs one tool to completion, polling every 10 ms. On cancel, the tool is killed and an empty
    /// string is returned with exitCode 0 and terminated_normally true. On timeout, it is killed,
    /// terminated_normally is set false, and the exit code is still read. The process is disposed
    /// when the method returns.
    /// </summary>
    private string RunTool(string args, string toolName, out int exitCode, string workingDirectory, out bool terminated_normally, bool read_stdout = false)
    {
      ProcessStartInfo psi = SetupToolProcess(toolName, ToolChainRoot, workingDirectory);
      psi.Arguments = args.Trim();
      using Process toolProcess = new Process();
      toolProcess.StartInfo = psi;

      // Log the toolchain startup
      if (toolProcess.Start() == false)
        throw new ToolExecutionException("Tool Failed to start.");
      LogMessage("  " + psi.FileName + " " + psi.Arguments, MessageImportance.Low);

      // Run the toolchain until completion or timeout occurs.
      DateTime start_time = DateTime.Now;
      terminated_normally = true;
      exitCode = 0;

      var tool_output = new StringBuilder();
      read_tool_output(toolProcess, tool_output, read_stdout);

      while (true)
      {
        if (_TaskCancelled == true)
        {
          ForceToolToStop(toolProcess);
          return string.Empty;          
        }

        if (toolProcess.HasExited)
        {
          toolProcess.WaitForExit(); // until its output is all read
          break;
        }

        if ((DateTime.Now - start_time).TotalMilliseconds > ToolBinariesTimeoutPeriod)
        {
          ForceToolToStop(toolProcess);
          terminated_normally = false;
          break;
        }

        Thread.Sleep(10);
      }

      exitCode = toolProcess.ExitCode;
      // The buffer is read under the lock because a killed tool's readers may still be appending.
      lock (tool_output)
        return tool_output.ToString();
    }

    // Reads the tool's standard error, and its standard output where read_stdout (else it is
    // dropped), into output line by line as the tool writes them, so that no pipe fills up and
    // stops the tool. Lock output to read it while the tool may still write.
    private static void read_tool_output(Process tool_process, StringBuilder output, bool read_stdout)
    {
      tool_process.OutputDataReceived += (sender, e) => { if (read_stdout && e.Data != null) lock (output) output.AppendLine(e.Data); };
      tool_process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
      tool_process.BeginOutputReadLine();
      tool_process.BeginErrorReadLine();
    }

    /// <summary>
    /// Kill is repeated until the process reports that it has exited; exceptions, such as one from
    /// a process that exits between the check and the kill, are ignored.
    /// </summary>
    private static void ForceToolToStop(Process toolProcess)
    {
      try
      {
        while (!toolProcess.HasExited)
          toolProcess.Kill();
      }
      catch (Exception) { }

    }

    #endregion

    #region Logging and Reporting

    /// <summary>
    /// Only CRLF pairs become four spaces, so a multi-line message stays on one log line; a lone LF
    /// is kept.
    /// </summary>
    protected string FormatMessageForLogging(string message)
    {
      message = message.Replace("\r\n", "    ");
      return message;
    }

    protected void LogMessageWithoutFormatting(string message, MessageImportance importance)
    {
      Log.LogMessage(importance, message);
    }

    protected void LogMessage(string message, MessageImportance importance)
    {
      message = FormatMessageForLogging(message);
      Log.LogMessage(importance, message);
    }

    /// <summary>
    /// The start and end positions are the same, marking a single point.
    /// </summary>
    protected void LogError(string file_name, int line_number, int column_number, string error_message)
    {
      error_message = FormatMessageForLogging(error_message);
      Log.LogError(string.Empty, // error code subcategory 
                      string.Empty, // error code, if any
                      string.Empty, // help keyword that can be used to seek help for this error
                      file_name, // file containing the error
                      line_number, // line containing the error 
                      column_number, // column containing the error
                      line_number, // ending line containing the error
                      column_number, // ending column containing the error
                      error_message); // human-readable description
    }

    protected void LogWarning(string file_name, int line_number, int column_number, string warning_message)
    {
      warning_message = FormatMessageForLogging(warning_message);
      Log.LogWarning(string.Empty, // error code subcategory 
                      string.Empty, // error code, if any
                      string.Empty, // help keyword that can be used to seek help for this error
                      file_name, // file containing the error
                      line_number, // line containing the error 
                      column_number, // column containing the error
                      line_number, // ending line containing the error
                      column_number, // ending column containing the error
                      warning_message); // human-readable description
    }

    #endregion

    /// <summary>
    /// Used fo task cancellation.
    /// </summary>
    public void Cancel()
    {
      // Only sets the flag; running tools are killed by the loops that poll it.
      _TaskCancelled = true;
    }

    #endregion

    /// <summary>
    /// State of one compile: its command line, process, start time, captured output, and the
    /// settings copied in for the dump file.
    /// </summary>
    private class CompilerFileJob
    {

      public String[]     Directives;
      public List<string> IncludePaths;
      public String[]     CompilerArguments;

      public string SourceFile { get; set; }
      public string OutputFile { get; set; }
      public string DestinationFolder { get; set; }
      public string Arguments { get; set; }
      public StringBuilder StdOut { get; set; }

      public StringBuilder StdError { get; set; }

      public Process Process { get; set; }

      public DateTime StartTime { get; set; }

      /// <summary>
      /// Read from the process, so it is valid only after the process exits and before it is
      /// disposed.
      /// </summary>
      public int ExitCode
      {
        get { return Process.ExitCode; }
      }

      public bool TerminatedNormally { get; set; }

      public string ToolOutput { get; set; }

      /// <summary>
      /// Set when the job timed out and its object file is older than its source.
      /// </summary>
      public bool Error { get; set; }

      public CompilerFileJob(string source_file, string args, string destinationFolder)
      {
        this.SourceFile = source_file;
        this.Arguments = args;
        this.DestinationFolder = destinationFolder;
        // StdOut and StdError refer to one builder, which receives the compiler's captured output.
        this.StdOut = StdError = new StringBuilder();
      }
    }
    #endregion
  }
}
