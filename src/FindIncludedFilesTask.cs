/*
 * Parses FileContents with CFileParser to get the files it includes, with their metadata. It
 * outputs them as task items built by MetadataTransformer.IncludedFilesToItems.
 */
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace elteNo
{
    public class FindIncludedFilesTask : Task
    {
        [Required]
        public string FileContents { get; set; }

        [Output]        
        public ITaskItem[] DetectedFiles { get; set; }

        public override bool Execute()
        {
            HalwayiCore.Parsers.CFileParser include_parser = new HalwayiCore.Parsers.CFileParser( new HalwayiCore.Parsers.OptionParser() );
            
            HalwayiCore.Code.Types.IncludedFile[] files = include_parser.GetIncludedFileListWithMetadata( FileContents );
            
            ITaskItem[] task_items = MetadataTransformer.IncludedFilesToItems( files ).ToArray();

            DetectedFiles = task_items;

            return true;
        }
    }
}
