/*
 * An MSBuild task that looks for FileToFind in each entry of PathsToSearch, in order. When
 * DeepSearchEnabled is set, it also looks in the direct subdirectories of each entry. The first
 * hit stops the whole search, and the hit's full path and directory go to the two outputs. With no
 * hit, both outputs are empty strings. Execute always reports success, so a missing file is
 * signalled only by empty outputs.
 */
using System;
using System.IO;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace elteNo
{
    public class FindFileTask
        : Microsoft.Build.Utilities.Task
    {
        [Required]
        public String FileToFind { get; set; }

        [Required]
        public String[] PathsToSearch { get; set;}

        public Boolean DeepSearchEnabled { get; set; }

        [Output]
        public String FoundFileFullPath { get; set; }

        [Output]
        public String FoundFileDirectory { get; set; }

        public override bool Execute()
        {
            string foundFile = String.Empty;
            string foundPath = String.Empty;

            foreach (string baseDir in PathsToSearch)
            {
                System.Collections.Generic.List<string> searchList = new System.Collections.Generic.List<string>();
                searchList.Add(baseDir);

                // GetDirectories without options lists only direct children, so a deep search goes
                // one level down, and the base directory itself is still probed first. The Exists
                // check keeps a missing base path from throwing.
                if (DeepSearchEnabled && Directory.Exists(baseDir))
                    searchList.AddRange(Directory.GetDirectories(baseDir));

                foreach (string path in searchList)
                {
                    if (this.IsFilePresent(path, this.FileToFind, out foundFile))
                    {
                        foundPath = path;
                        break;
                    }
                    else
                        foundFile = String.Empty;
                }

                // A non-empty foundFile means the inner loop broke on a hit, so the remaining base
                // paths are skipped.
                if (!String.IsNullOrEmpty(foundFile))
                    break;
            }

            FoundFileDirectory = foundPath;
            FoundFileFullPath = foundFile;

            return true;
        }

        private Boolean IsFilePresent(string path, string file, out string fileWithPath)
        {
            // If file is an absolute path, Path.Combine returns it unchanged, so the probe then
            // ignores path.
            fileWithPath = System.IO.Path.Combine(path, file);

            return File.Exists(fileWithPath);
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }
    }
}
