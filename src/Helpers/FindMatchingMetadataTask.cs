/*
 * Builds a command-line style metadata string for one file from encoded metadata chunks, then
 * appends the file's directory as a --relative_path option. Example: File "tests/a.c" with chunks
 * yields " <parsed> --relative_path=tests". With no chunks, only the relative path part remains.
 */
using System;
using System.IO;
using HalwayiCore.Parsers;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace elteNo.Helpers
{
    public class FindMatchingMetadataTask 
        : Task
    {
        #region Required Properties
        [Required]
        public string File { get; set; }

        [Required]
        public string[] RawMetaDataChunks { get; set; }
        #endregion

        #region Output Properties
        [Output]
        public string FoundMetaData { get; set; }
        #endregion

        public override bool Execute()
        {
            // Set before the try, so a failure leaves an empty string rather than a stale value.
            FoundMetaData = "";
            
            try
            {
                // The parser runs even when RawMetaDataChunks is empty; its result is then
                // discarded.
                string processed_metadata = SearchMetadataFromEncodedMetadataBlocks();
                string file_relative_path = Path.GetDirectoryName(File);

                FoundMetaData = RawMetaDataChunks.Length == 0 ? "" : " " + processed_metadata;

                // A bare file name has no directory, so no relative path option is added for it.
                if (!string.IsNullOrEmpty(file_relative_path))
                {
                    LogMessage("Relative Path of '" + file_relative_path + "' found for '" + File + "'", MessageImportance.Normal);
                    FoundMetaData += " --relative_path=" + file_relative_path;
                }

            }
            catch (Exception e)
            {
                // The error is reported against File with fixed position values. Returning false
                // fails this build step.
                Log.LogError("MetadataException", "1", "", File, 3, 3, 4, 4, e.Message);
                return false;
            }
            return true;
        }

        #region Helpers
        private string SearchMetadataFromEncodedMetadataBlocks()
        {
            // Recombining the directory and file name gives the path, with platform separators,
            // that MetadataParser receives.
            string containing_path = Path.GetDirectoryName(File);
            containing_path = Path.Combine(containing_path, Path.GetFileName(File));
            return MetadataParser.ParseFromString(containing_path, RawMetaDataChunks);
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }
        #endregion
    }
}
