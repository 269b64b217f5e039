/*
 * Build task that collects every value given for Key in the option metadata of included files and
 * returns them as one semicolon-terminated string. The files come either from IncludedFiles or,
 * when FromFile is set, from parsing that file's include list, which then replaces IncludedFiles.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using HalwayiCore.Parsers;
using HalwayiCore.Code.Types;
using System.IO;

namespace elteNo
{
    public class MetadataValueParserTask : Task
    {
        [Required]
        public string Key { get; set; }

        public ITaskItem[] IncludedFiles { get; set; }

        public string FromFile { get; set; }

        [Output]
        public string Values { get; set; }

        public override bool Execute()
        {
            try
            {
                // With no source at all, the task succeeds and leaves Values unset.
                if (string.IsNullOrEmpty(FromFile) && (IncludedFiles == null || IncludedFiles.Length == 0))
                    return true;

                if (!string.IsNullOrEmpty(FromFile))
                {
                    var parser = new CFileParser(new OptionParser());
                    var content = File.ReadAllText(FromFile);
                    var files = parser.GetIncludedFileListWithMetadata(content);

                    var items = MetadataTransformer.IncludedFilesToItems(files);

                    IncludedFiles = items;
                }

                var values = MetadataTransformer.GetAllValuesFromItems(IncludedFiles, Key);

                Values = string.Empty;
                // Each value is followed by ';', so the values x and y give "x;y;".
                foreach (var value in values)
                    Values += value + ";";
            }
            catch (Exception ex)
            {
                Log.LogErrorFromException(ex);
                return false;
            }

            return true;
        }
    }
}
