/*
 * Filters a list of included-file items by Prefix and reports the matches as items, a count and
 * their embedded config metadata. The items are converted to IncludedFile values and passed to
 * FindFilesFromIncludedFileList, which returns the filtered list plus an out list of raw entries.
 * Both lists are then converted back to MSBuild items.
 */
using HalwayiCore.Parsers;
using HalwayiCore.Code.Types;

using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace elteNo.Helpers
{
    public class FindFilesFromIncludedFilesTask : Task
    {
        #region Required Properties
        [Required]
        public ITaskItem[] IncludedFiles { get; set; }
        [Required]
        public string Prefix { get; set; }
        #endregion

        #region Output Properties
        [Output]
        public ITaskItem[] FoundFiles { get; set; }
        [Output]
        public ITaskItem[] FoundFilesRaw { get; set; }
        [Output]
        public int FoundFilesCount { get; set; }
        [Output]
        public string[] ConfigMetadata { get; set; }
        #endregion

        public override bool Execute()
        {
            CFileParser parser = new CFileParser(new OptionParser());
            IncludedFile[] relevant_files = MetadataTransformer.IncludedFilesFromItems(IncludedFiles);

            IncludedFile[] raw;
            relevant_files = parser.FindFilesFromIncludedFileList(relevant_files, Prefix, out raw);
            TaskItem[] items = MetadataTransformer.IncludedFilesToItems(relevant_files);
            
            TaskItem[] raw_items = MetadataTransformer.IncludedFilesToItems(raw);

            // Metadata is gathered from the filtered files only, not from the raw list.
            ConfigMetadata = parser.GetEmbeddedConfigMetadata(relevant_files);
            FoundFiles = items;
            // The count tracks FoundFiles, not FoundFilesRaw.
            FoundFilesCount = items.Length;
            FoundFilesRaw = raw_items;

            return true;
        }


        #region Helpers

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }

        #endregion
    }
}
