/*
 * An MSBuild task that passes its file path and raw metadata chunks to MetadataParser and returns
 * the result, plus the file's directory, as one option string in FoundMetaData; any exception
 * becomes a build error and a false result.
 */
using System;
using Microsoft.Build.Utilities;
using HalwayiCore.Parsers;
using Microsoft.Build.Framework;

namespace elteNo.Helpers
{
    public class FindMathcingMetadataTask : Task
    {


        [Required]
        public string File { get; set; }
        
        [Required]
        public string[] RawMetaDataChunks { get; set; }

        [Output]
        public string FoundMetaData { get; set; }

        public override bool Execute()
        {
            // Reset first so that a failure before the assignment below leaves the output empty.
            FoundMetaData = "";

            try
            {
                string metadata = SearchMetadataFromEncodedMetadataBlocks();

                string relativePath = System.IO.Path.GetDirectoryName(File);

                // The parser still runs when no chunks are given, but its result is dropped.
                FoundMetaData = (RawMetaDataChunks.Length == 0)?"":" " + metadata;

                // For File "src/a.cs" the directory is "src", which appends "
                // --relative_path=src". A bare file name has an empty directory and adds nothing.
                if (!String.IsNullOrEmpty(relativePath))
                {
                    LogMessage("Relative Path of '" + relativePath + "' found for '" + File + "'",MessageImportance.Normal);
                    FoundMetaData += " --relative_path=" + relativePath;
                }
                
              }
            catch (Exception e)
            {
                // The error is reported against File at a fixed line and column span.
                Log.LogError("MetadataException", "1", "",File,3,3,4,4, e.Message);
                return false;
            }
            return true;
        }

        private string SearchMetadataFromEncodedMetadataBlocks()
        {
            string fullname = System.IO.Path.GetDirectoryName(File);
            fullname = System.IO.Path.Combine(fullname, System.IO.Path.GetFileName(File));
                      
            return MetadataParser.ParseFromString(fullname, RawMetaDataChunks);
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance,message);
        }

    }
}
