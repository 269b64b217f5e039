/*
 * A feature of the code, found by FeatureFinder and named by its path under the root it was found
 * in ("net/wifi"). It is built from a ready feature file, else from the meta script in the block
 * comments of its meta file (the feature's C source).
 */
using System.Collections.Generic;

namespace HalwayiCore.Features
{
    public class Feature
    {
        public string Name { get; set; }          // parts joined with '/'
        public string RootDir { get; set; }       // the root it was found under
        public string Directory { get; set; }     // the folder of its meta file
        public string MetaFile { get; set; }
        public string FeatureFile { get; set; }   // where a ready feature file would be; null if none can be

        public bool IsMetaFilePresent { get; set; }      // the meta file holds a meta script
        public bool IsFeatureFilePresent { get; set; }

        public bool CanBeBuilt { get { return IsMetaFilePresent || IsFeatureFilePresent; } }

        // The feature asked for, not one it requires: its private lines are kept.
        public bool IsTopLevel { get; set; }

        // Its meta scripts, then those of the features it requires (set by FeatureMetaScriptParser).
        public List<FeatureMetaScript> MetaScriptsResolved { get; set; }
    }
}
