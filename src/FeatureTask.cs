/*
 * Build task that finds one feature among those discovered under the code roots and reports the
 * file that builds it. Execute creates a FeatureFinder and gathers features by folder convention
 * and by naming convention. It picks the one named by UserHint, or else FinalFeatureName, and
 * checks that it can be built. A feature that has its own feature file is returned as is. One with
 * only a meta file is resolved against all discovered features and written out as a generated
 * project file under OutputFolder. Failures are logged as errors and make Execute return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using SystemWrapper.IO;
using System.IO;
using HalwayiCore;
using HalwayiCore.Code.Types;
using HalwayiCore.Features;
using HalwayiCore.Parsers;

namespace elteNo
{
    public class FeatureTask : Task
    {

        #region "Properties"

        /// <summary>
        /// Optional; when null or empty, the feature named by FinalFeatureName is searched for
        /// instead.
        /// </summary>
        public string UserHint { get; set; }

        [Required]
        public string[] FeaturesRoot { get; set; }

        [Required]
        public string[] FeaturesCodeRoot { get; set; }

        [Required]
        public string FeatureSourceName { get; set; }

        [Required]
        public string FeatureNamingPattern { get; set; }

        [Required]
        public string FeatureFileExtension { get; set; }

        [Required]
        public string FinalFeatureName { get; set; }

        [Required]
        public string OutputFolder { get; set; }

        [Required]
        public string[] SourcePaths { get; set; }

        /// <summary>
        /// Set to the feature's own file or the generated one on success, and set to null when the
        /// feature has neither kind of file.
        /// </summary>
        [Output]
        public string FeatureFile { get; set; }

        [Output]
        public string FeatureMetaFile { get; set; }

        /// <summary>
        /// Created at the start of each Execute and read by create_a_list_of_all_features, so that
        /// method needs Execute to have run first.
        /// </summary>
        private FeatureFinder finder { get; set; }

        #endregion

        public override bool Execute()
        {
            try
            {
                var directory = new DirectoryWrap();
                finder = new FeatureFinder(new PathWrap(), new FileWrap(), directory, new FileGlobber(), new PathGlobber(directory));
               
                //just a precaution
                if (String.IsNullOrEmpty(FeatureFileExtension))
                {
                    // This check runs before the dot is added below, because StartsWith on a null
                    // extension would throw.
                    LogError(null,0,0,"$(FeatureFileExtension) cannot be null or empty!");
                    return false;
                }

                var feature_to_find = UserHint;

                if (String.IsNullOrEmpty(UserHint))
                    feature_to_find = FinalFeatureName;

                // Normalises the extension so file names can be built by plain concatenation, e.g.
                // "feat" becomes ".feat" and get_file_name then yields name + ".feat".
                if (!FeatureFileExtension.StartsWith("."))
                   FeatureFileExtension = "." + FeatureFileExtension;

                List<Feature> feature_list;
                // Discovery errors are reported against the searched name rather than a source
                // file, so the build output points at the requested feature.
                try
                {
                    feature_list = create_a_list_of_all_features();
                }
                catch (Exception ex)
                {
                    LogError(feature_to_find,0,0,ex.Message);
                    return false;
                }

                Feature feature = FeatureFinder.FindFeature(feature_list, feature_to_find);

                if (feature == null)
                {
                    LogError(null, 1, 1, String.Format("Could not find '{0}' feature.", feature_to_find));
                    return false;
                }
                
                if (!feature.CanBeBuilt)
                {
                    log_feature_cannot_be_built_error(feature.Name);
                    return false;
                }

                string file = String.Empty;
                try
                {
                    // Only FeatureResolveException is reported here by name; any other exception
                    // falls through to the outer handler.
                    file = get_feature_executable_file(feature, feature_list);
                }
                catch (FeatureResolveException ex)
                {
                    LogError(feature_to_find, 0, 0, ex.Message);
                    return false;
                }

                // Empty means the feature had neither a feature file nor a meta file; FeatureFile
                // is cleared so it keeps no stale value.
                if (string.IsNullOrEmpty(file))
                {
                    log_feature_cannot_be_built_error(feature.Name);
                    FeatureFile = null;
                    return false;
                } 

                FeatureFile = file;
                FeatureMetaFile = feature.MetaFile;

            }
            catch (Exception ex)
            {
                // Logs the exception and then, as a second error labelled "At", its stack trace.
                Log.LogErrorFromException(ex);
                LogError("At",0,0,ex.StackTrace);
                return false;
            }

            return true;
        }

        private void log_feature_cannot_be_built_error(string feature_name)
        {
            LogError(null, 0, 0, "Feature '" + feature_name + "' found but could not be built (no meta script/.feature file found).");
        }

        /// <summary>
        /// Collects candidate features from the distinct code roots: folder-convention matches
        /// first, then naming-convention matches, both skipping the paths the finder reports as
        /// ignored. A null FeaturesCodeRoot gives an empty root list and so an empty feature list.
        /// </summary>
        private List<Feature> create_a_list_of_all_features()
        {
            var list = new List<Feature>();
           
            var code_roots = FeaturesCodeRoot == null ? new List<string>() : FeaturesCodeRoot.Distinct().ToList();
            var paths_to_ignore = finder.GetAListOfPathsToIgnore(code_roots);

            if (code_roots.Count > 0)
                list.AddRange(finder.FindByFolderConvention(code_roots, FeatureSourceName, FeatureFileExtension, paths_to_ignore));

            if (code_roots.Count > 0)
                list.AddRange(finder.FindByNamingConvention(code_roots, FeatureNamingPattern, paths_to_ignore));
            
            return list;
        }

        /// <summary>
        /// Returns the path the build should use: the feature's own file when present, otherwise a
        /// file generated from its meta script at OutputFolder plus Name plus the extension,
        /// otherwise an empty string. Generating overwrites any file already at that path.
        /// </summary>
        private string get_feature_executable_file(Feature feature, List<Feature> all_features)
        {
            if (feature.IsFeatureFilePresent)
                return feature.FeatureFile;
            else if (feature.IsMetaFilePresent)
            {
                string target_feature_file = get_file_name(OutputFolder, feature.Name);

                // Creates each directory level implied by the feature name before writing, because
                // File.WriteAllLines does not create missing folders.
                var namespace_path = get_namespace_dirs(OutputFolder, feature.Name);
                foreach (var dir in namespace_path)
                    if(!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                create_feature_file(feature, target_feature_file, all_features);

                return target_feature_file;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes an MSBuild project with three targets, FeatureProperties, FeatureFiles and
        /// FeaturePaths. Each body holds the lines of the resolved meta scripts whose target names
        /// match that section, ignoring case. Each script line is trimmed of newline characters and
        /// whitespace and skipped when blank. Its placeholders are substituted before it is
        /// indented and appended.
        /// </summary>
        private void create_feature_file(Feature feature, string output_file, List<Feature> all_features)
        {
            // This flag must be set before resolving, because resolve_any_global_vars_in_script
            // keeps private source-folder lines only for scripts whose source feature is
            // top-level.
            feature.IsTopLevel = true;

            var resolver = new FeatureMetaScriptParser(new HalwayiCore.Utils.MetaScriptParser());
            var resolved_feature = resolver.ResolveFeature(feature, all_features);
            // Each resolved script carries its own source file and SourceFeature, which is why
            // every line below is resolved against its own script, not against this feature.
            var scripts = resolved_feature.MetaScriptsResolved;

            string source_folder = feature.Directory;
           
            string source_file_name = feature.MetaFile;

            var lines = new List<string>() 
            { 
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
                "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" ToolsVersion=\"4.0\">",
                "<Import Project=\"$(BuiltInRecipes)\\feature_base.recipe\"/>",
                "\t<Target Name= \"FeatureProperties\">",
                "\t\t<PropertyGroup>"               
            };

            // The feature's directory and meta file become FeatureBasePath and FeatureSource, and
            // the CommonFiles item below builds on FeatureBasePath.
            lines.Add(String.Format("\t\t\t<FeatureBasePath>{0}</FeatureBasePath>", source_folder));
            lines.Add(String.Format("\t\t\t<FeatureSource>{0}</FeatureSource>", source_file_name));

            // Matches target names "featureproperties", "properties" or ".properties" in any case,
            // keeping the order of the resolved list.
            var scripts_feature_props = find_scripts(new string[] { "featureproperties", "properties", ".properties" }, scripts);
            foreach (var script in scripts_feature_props)
            {
                if (script == null)
                    continue;

                foreach (var line in script.Content)
                {
                    var upd_line = line.Trim(Environment.NewLine.ToCharArray()).Trim();
                    if (string.IsNullOrEmpty(upd_line))
                    {
                        continue;
                    }

                    upd_line = resolve_any_global_vars_in_script(script, upd_line);

                    lines.Add("\t\t\t" + upd_line);
                }
            }

            lines.Add("\t\t</PropertyGroup>");
            lines.Add("\t</Target>");


            var scripts_feature = find_scripts(new string[] { "feature", ".feature" }, scripts);

            lines.Add("\t<Target Name= \"FeatureFiles\">");
            lines.Add("\t\t<ItemGroup>");
            // The meta file itself is always the first CommonFiles entry, referenced by its file
            // name under FeatureBasePath.
            lines.Add(String.Format("\t\t\t<CommonFiles Include=\"$(FeatureBasePath)\\{0}\" />", Path.GetFileName(source_file_name)));
            foreach (var script in scripts_feature)
            {
                foreach (var line in script.Content)
                {
                    var upd_line = line.Trim(Environment.NewLine.ToCharArray()).Trim();
                    if (string.IsNullOrEmpty(upd_line))
                    {
                        continue;
                    }

                    upd_line = resolve_any_global_vars_in_script(script, upd_line);

                    lines.Add("\t\t\t" + upd_line);
                }
            }

            // The native and ghost file lists are both copies of CommonFiles, so script lines must
            // add to CommonFiles to reach either list.
            lines.Add("\t\t\t<CustomNativeFiles Include=\"@(CommonFiles)\" />");
            lines.Add("\t\t\t<CustomGhostFiles Include=\"@(CommonFiles)\" />");
            lines.Add("\t\t</ItemGroup>");
            lines.Add("\t</Target>");

            var scripts_paths = find_scripts(new string[] { "paths", ".paths" }, scripts);
            // Reversed in place, so the paths scripts are written starting with the last one
            // resolved.
            scripts_paths.Reverse();

            lines.Add("\t<Target Name= \"FeaturePaths\">");
            lines.Add("\t\t<ItemGroup>");

            foreach (var script in scripts_paths)
            {
                foreach (var line in script.Content)
                {
                    var upd_line = line.Trim(Environment.NewLine.ToCharArray()).Trim();
                    if (string.IsNullOrEmpty(upd_line))
                    {
                        continue;
                    }

                    upd_line = resolve_any_global_vars_in_script(script, upd_line);

                    lines.Add("\t\t\t" + upd_line);
                }
            }
            // FeatureSourceFolders and FeatureTopSourceFolders are filled by the script lines
            // above; each is copied into a native and a ghost item.
            lines.Add("\t\t\t<FeatureNativeSourceFolders Include=\"@(FeatureSourceFolders)\" />");
            lines.Add("\t\t\t<FeatureGhostSourceFolders Include=\"@(FeatureSourceFolders)\" />");
            lines.Add("\t\t\t<FeatureTopNativeSourceFolders Include=\"@(FeatureTopSourceFolders)\" />");
            lines.Add("\t\t\t<FeatureTopGhostSourceFolders Include=\"@(FeatureTopSourceFolders)\" />");
            lines.Add("\t\t</ItemGroup>");
            lines.Add("\t</Target>");

            lines.Add("</Project>");

            File.WriteAllLines(output_file, lines);
        }

        /// <summary>
        /// Substitutes per-script placeholders: $(ThisFilePath), $(ThisFileRoot) and $(ThisFileDir)
        /// become the script's directory, $(ThisFile) its full file name, and the three FeatureRoot
        /// forms the source feature's RootDir. E.g. for a script at lib/x/meta.txt,
        /// "$(ThisFileDir)/src" becomes "lib/x/src".
        /// </summary>
        private static string resolve_any_global_vars_in_script(FeatureMetaScript script, string l)
        {
            var dir = Path.GetDirectoryName(script.SourceFilename);

            l = l.Replace("$(ThisFilePath)", dir);
            l = l.Replace("$(ThisFileRoot)", dir);
            l = l.Replace("$(ThisFileDir)", dir);
            l = l.Replace("$(ThisFile)", script.SourceFilename);

            l = l.Replace("$(FeatureRootPath)", script.SourceFeature.RootDir);
            l = l.Replace("$(FeatureRootDir)", script.SourceFeature.RootDir);
            l = l.Replace("$(FeatureRoot)", script.SourceFeature.RootDir);

            //remove this line when found
            if (!script.SourceFeature.IsTopLevel)
            {
                // For features pulled in by another one, lines declaring the private source-folder
                // items become empty, so those folders apply only to the top-level feature.
                if (l.Contains("<FeatureSourceFoldersPrivate") ||
                    l.Contains("<FeatureNativeSourceFoldersPrivate") ||
                    l.Contains("<FeatureGhostSourceFoldersPrivate"))
                {
                    l = string.Empty;
                }
            }

            return l;
        }

        private FeatureMetaScript find_script(string target_name, List<FeatureMetaScript> scripts)
        {
            target_name = target_name.ToLower();
            foreach (var script in scripts)
                if (script.TargetName.ToLower() == target_name)
                    return script;

            return null;
        }

        private FeatureMetaScript find_and_merge_scripts(string[] target_names, List<FeatureMetaScript> scripts)
        {
            //find all scripts with the name target_name, lump them all together, and create
            //a new script.
            var list = new List<string>();

            for (int i = 0; i < scripts.Count; i++)
            {
                var script = scripts[i];
                if (target_names.Contains(script.TargetName.ToLower()))
                    list.AddRange(script.Content);    
            }

            if (list.Count > 0)
                return new FeatureMetaScript(target_names[0], list.ToArray(), "");

            return null;
        }

        /// <summary>
        /// Returns matching scripts in their original order. target_names must be lower case, since
        /// only the script's TargetName is lowered; e.g. TargetName ".Paths" matches ".paths".
        /// </summary>
        private List<FeatureMetaScript> find_scripts(string[] target_names, List<FeatureMetaScript> scripts)
        {
            //find all scripts 
            var list = new List<FeatureMetaScript>();

            foreach (var script in scripts)
            {
                if( target_names.Contains(script.TargetName.ToLower()))
                    list.Add(script);
            }

            return list;
        }

        private string get_file_name(string base_path, string filename, string extension_name)
        {
            return Path.Combine(base_path, filename + extension_name);
        }

        /// <summary>
        /// Uses FeatureFileExtension as normalised by Execute, so it relies on the dot having been
        /// added there.
        /// </summary>
        private string get_file_name(string base_path, string filename)
        {
            return get_file_name(base_path, filename, FeatureFileExtension);
        }

        /// <summary>
        /// Builds the chain of directories from base_path down to the folder that holds the file.
        /// Each '/'-separated part of the name's directory is appended to the previous path, so
        /// parts a and b give base/a, then base/a/b. With no directory part, the list holds
        /// base_path alone, since Path.Combine with an empty part returns the base.
        /// </summary>
        private List<string> get_namespace_dirs(string base_path, string filename)
        {
            var list = new List<string>();

            var bits = Path.GetDirectoryName(filename).Split(new[] { '/' });
            foreach (var bit in bits)
                list.Add(base_path = Path.Combine(base_path, bit));

            return list;
        }


        #region Logging

        private void LogMessage(string message, MessageImportance importance)
        {
            this.Log.LogMessage(importance, message);
        }

        /// <summary>
        /// Reports an error at a file position, passing the same line and column as both start and
        /// end and leaving subcategory, code and help keyword empty.
        /// </summary>
        protected void LogError(string file_name, int line_number, int column_number, string error_message)
        {
            //uses multi-line syntax for VC++ warnings -- http://msdn.microsoft.com/en-us/library/e5z9keaz.aspx
            Log.LogError("", "", "",
                         file_name,
                         line_number,
                         column_number,
                         line_number,
                         column_number,
                         error_message);
        }

        #endregion


        private static ICFileParser c_parser { get; set; }

        private static IOptionParser option_parser { get; set; }

        /// <summary>
        /// The parsers are built once here and shared by every instance of the task.
        /// </summary>
        static FeatureTask()
        {
            option_parser = new OptionParser();
            c_parser = new CFileParser(option_parser);
        }

        private static List<ExecutableBlock> parse_executable_blocks(string file)
        {
            var lines = File.ReadAllText(file);

            var blocks = c_parser.ParseMultilineExecutableBlocks(lines, string.Empty);
            return blocks;
        }


    }
}
