/*
 * Build task that turns every value for Key in the items' option metadata into a path under
 * RootPath and returns the paths joined by semicolons.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;

namespace elteNo
{
    public class PathReaderTask : Task
    {
        [Required]
        public ITaskItem[] IncludedFiles { get; set; }

        [Required]
        public string RootPath { get; set; }

        [Required]
        public string Key { get; set; }

        [Output]
        public string FullPathsFound { get; set; }

        public override bool Execute()
        {
            var paths_raw = MetadataTransformer.GetAllValuesFromItems(IncludedFiles, Key);

            FullPathsFound = string.Empty;
            foreach (var path in paths_raw)
                FullPathsFound += Path.Combine(RootPath, path) + ";";

            // Drops the trailing separator, so the values a and b under root r give
            // Path.Combine(r,a);Path.Combine(r,b). A rooted value replaces RootPath, as
            // Path.Combine does.
            FullPathsFound = FullPathsFound.Trim(new[] { ';'});

            return true;
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            this.Log.LogMessage(importance, message);
        }

    }
}
