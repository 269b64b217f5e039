/*
 * Reads a feature's meta script: each ".name" section of the block comments of its meta file.
 * Resolving a feature gives its own sections, then, each feature once, those of the features
 * named in its ".requires" sections (names split by blanks, ',' or ';'), and theirs in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HalwayiCore.Parsers;
using HalwayiCore.Utils;

namespace HalwayiCore.Features
{
    public class FeatureMetaScriptParser
    {
        private readonly MetaScriptParser script_parser;
        private readonly CFileParser c_parser = new CFileParser(new OptionParser());

        public FeatureMetaScriptParser(MetaScriptParser script_parser)
        {
            this.script_parser = script_parser;
        }

        public Feature ResolveFeature(Feature feature, List<Feature> all_features)
        {
            List<FeatureMetaScript> scripts = new List<FeatureMetaScript>();
            add_scripts(feature, all_features, new List<Feature>(), scripts);
            feature.MetaScriptsResolved = scripts;
            return feature;
        }

        // The sections of the block comments of C source text read from source_filename.
        public List<FeatureMetaScript> ParseScripts(string code, string source_filename)
        {
            List<FeatureMetaScript> scripts = new List<FeatureMetaScript>();
            foreach (string block in c_parser.GetMultilineCommentedBlocks(code))
                foreach (MetaScriptParser.Section section in script_parser.ParseSections(block))
                    scripts.Add(new FeatureMetaScript(section.Name, section.Lines.ToArray(), source_filename));
            return scripts;
        }

        private void add_scripts(Feature feature, List<Feature> all_features, List<Feature> resolved, List<FeatureMetaScript> scripts)
        {
            resolved.Add(feature);
            List<FeatureMetaScript> own = ParseScripts(File.ReadAllText(feature.MetaFile), feature.MetaFile);
            foreach (FeatureMetaScript script in own)
            {
                script.SourceFeature = feature;
                scripts.Add(script);
            }

            foreach (FeatureMetaScript script in own)
            {
                if (script.TargetName.ToLower() != "requires")
                    continue;

                foreach (string line in script.Content)
                    foreach (string name in line.Split(new char[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Feature required = FeatureFinder.FindFeature(all_features, name);
                        if (required == null)
                            throw new FeatureResolveException("Feature '" + feature.Name + "' requires '" + name + "', which is not found.");
                        if (!resolved.Contains(required))
                            add_scripts(required, all_features, resolved, scripts);
                    }
            }
        }
    }
}
