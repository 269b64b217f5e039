/*
 * Creates an IDE project from MSBuild inputs by normalizing them with BuildUtils and passing them
 * to AtollicIDEBuilder. Source items, extra compiler and linker arguments, directives and include
 * paths are formatted into lists and strings. These are gathered, with the processor, toolchain
 * path, output folder and root folder, into the settings dictionary the builder reads. The
 * generated folder path is then logged, and any exception is logged and turned into a false
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;

using elteNo.Utils;

using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace elteNo.IDE
{
    public class IDEProjectCreatorTask : Task
    {
        #region Required Properties
        [Required]
        public string ProjectName { get; set; }
        [Required]
        public ITaskItem[] SourceFiles { get; set; }
        /// <summary>
        /// Not required; its text goes through BuildUtils.FormatDirectivesToList.
        /// </summary>
        public string PreprocessorDirectives { get; set; }
        [Required]
        public string[] IncludePaths { get; set; }
        [Required]
        public string CompilerArgs { get; set; }
        [Required]
        public string LinkerArgs { get; set; }
        [Required]
        public string ToolchainPath { get; set; }
        [Required]
        public string Processor { get; set; }
        [Required]
        public string OutputPath { get; set; }
        [Required]
        public string ProjectRoot { get; set; }
        #endregion

        public override bool Execute()
        {
            try
            {
                List<string> source_files = BuildUtils.FormatSourceFilesToList(SourceFiles);
                string compiler_args;
                BuildUtils.FormatExtraToolArgs(CompilerArgs, out compiler_args);
                string linker_args;
                BuildUtils.FormatExtraToolArgs(LinkerArgs, out linker_args);

                Dictionary<string, string> config = new Dictionary<string,string>();
                config["cpu"] = Processor;
                config["compiler_args"] = compiler_args;
                config["linker_args"] = linker_args;
                config["toolchain_path"] = ToolchainPath;
                config["output_folder"] = OutputPath;
                // Always empty, so the template's linker script placeholder is replaced by
                // nothing.
                config["linker_script"] = "";
                config["project_root"] = ProjectRoot;

                List<string> directives = BuildUtils.FormatDirectivesToList(PreprocessorDirectives);
                List<string> include_paths = BuildUtils.FormatPathsToList(IncludePaths, "");
                
                AtollicIDEBuilder builder = new AtollicIDEBuilder();
                // Path separators in the name become dots. Example: "app/core" gives "app.core".
                string safe_project_name = ProjectName.Replace('/', '.').Replace('\\', '.');
                builder.Build(safe_project_name, source_files, directives, include_paths, config);

                LogMessage("Generated IDE Project Path:", MessageImportance.High);
                LogMessage("  " + builder.GeneratedProjectFile, MessageImportance.High);
            }
            catch (Exception e)
            {
                // Exceptions from argument formatting, resource reading or file writes end here
                // and fail the task.
                Log.LogErrorFromException(e);
                return false;
            }
            return true;
        }

        #region Helpers
        /// <summary>
        /// Logs a message to the target display/log file provided by MSBuild.
        /// </summary>
        /// <param name="message">Message string to log.</param>
        /// <param name="importance">Importance level.</param>
        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }

        /// <summary>
        /// Reports an error at a file position with empty subcategory, code and help keyword. The
        /// end line and column equal the start.
        /// </summary>
        protected void LogError(string file_name, int line_number, int column_number, string error_message)
        {
            Log.LogError("", "", "", file_name, line_number, column_number, line_number, column_number, error_message);
        }
        #endregion
    }
}
