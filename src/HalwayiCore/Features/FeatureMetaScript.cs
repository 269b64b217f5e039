/*
 * One section of a feature's meta script: its name without the dot ("properties"), its lines,
 * the file it was read from and the feature of that file.
 */
namespace HalwayiCore.Features
{
    public class FeatureMetaScript
    {
        public string TargetName { get; private set; }
        public string[] Content { get; private set; }
        public string SourceFilename { get; private set; }
        public Feature SourceFeature { get; set; }

        public FeatureMetaScript(string target_name, string[] content, string source_filename)
        {
            TargetName = target_name;
            Content = content;
            SourceFilename = source_filename;
        }
    }
}
