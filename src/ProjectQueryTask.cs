/*
 * An MSBuild task that answers one query about the project, named by Field, by writing lines to
 * the build log. Execute first validates through KeyValidator and builds a FeatureFinder over
 * file-system wrappers. It then makes ProjectRoot, FeatureFilesRoot and SourcePaths absolute,
 * checks that variants exist and settles the selected target before dispatching on Field. Query
 * errors are thrown as InvalidArgumentsException by abort_with_error and logged as plain messages.
 * Any other exception is logged through LogErrorFromException, and either way the task fails. The
 * query helpers read the input properties and the finder as left by Execute, so they depend on
 * that order.
 */
using System;
using System.Linq;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

using HalwayiCore;
using HalwayiCore.Features;
using SystemWrapper.IO;
using elteNo.Utils;
using HalwayiCore.Utils;

namespace elteNo
{

    public class ProjectQueryTask : Microsoft.Build.Utilities.Task
    {
        #region Inputs

        /// <summary>
        /// The query name. Before matching, it is lowercased and its hyphens become underscores, so
        /// Project.Name and project.name ask the same thing.
        /// </summary>
        [Required]
        public String Field { get; set; }

        // project
        public string ProjectName { get; set; }

        // target
        public ITaskItem[] Targets { get; set; }

        // variant
        public ITaskItem[] Variants { get; set; }

        // platform
        public ITaskItem[] Platforms { get; set; }

        /// <summary>
        /// Execute lowercases this value. When it is empty and exactly one target exists, Execute
        /// fills it with that target's Identity.
        /// </summary>
        public string SelectedTarget { get; set; }

        // feature
        public string FeatureFileExtension { get; set; }
        public string FeatureFilesRoot { get; set;
        }

        /// <summary>
        /// Execute makes each entry absolute. Only the feature count query searches these paths.
        /// </summary>
        public string[] SourcePaths { get; set; }

        /// <summary>
        /// Passed to the finder for the naming-convention feature searches.
        /// </summary>
        public string FeatureNamingPattern { get; set; }

        public string FeatureSourceName { get; set; }

        /// <summary>
        /// Execute makes this absolute. It is the base for converting FeatureFolders and for test
        /// discovery, and it is printed by project.root.
        /// </summary>
        public string ProjectRoot { get; set; }

        /// <summary>
        /// Passed to TestFinder to select test files by name.
        /// </summary>
        public string TestFilePrefix { get; set; }

        #endregion

        #region PrivateVariables

        /// <summary>
        /// Created in Execute before any query runs. Only the feature queries use it.
        /// </summary>
        private FeatureFinder finder { get; set;}

        #endregion

        public override bool Execute()
        {
            try
            {
                // Runs before any other step, so a failure here stops the query and is logged
                // through the general exception handler.
                KeyValidator.Validate();

                DirectoryWrap wrap = new DirectoryWrap();
                finder = new FeatureFinder(new PathWrap(), new FileWrap(), wrap, new FileGlobber(), new PathGlobber(wrap));

                // This runs before dispatch so that feature and test lookups work on full paths.
                convert_relative_paths_to_absolute_paths();

                // Every query, not only the variant ones, requires at least one variant.
                if (Variants == null || Variants.Length == 0)
                    abort_with_error("Project has no variants defined");

                SelectedTarget = SelectedTarget == null ? String.Empty : SelectedTarget.ToLower();

                if (String.IsNullOrEmpty(SelectedTarget) && Targets != null && Targets.Length == 1)
                    SelectedTarget = Targets[0].GetMetadata("Identity");

                service_field(Field);
            }
            catch (InvalidArgumentsException ex)
            {
                // Errors raised by abort_with_error are logged by their message alone.
                Log.LogError(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Log.LogErrorFromException(ex);
                return false;
            }

            return true;
        }

        private void convert_relative_paths_to_absolute_paths()
        {
            ProjectRoot = relative_to_absolute_path(ProjectRoot);
            FeatureFilesRoot = relative_to_absolute_path(FeatureFilesRoot);

            if (SourcePaths != null)
            {
                for (int i = 0; i < SourcePaths.Length; i++)
                    SourcePaths[i] = relative_to_absolute_path(SourcePaths[i]);
            }
        }

        private void service_field(string field)
        {
            // Singular and plural spellings of a query share one case. For example, variant.count
            // and variants.count both print the variant count.
            switch (field.ToLower().Replace('-', '_'))
            {
                #region Project

                case "project.name":
                    print_project_name();
                    break;

                case "project.root":
                    print_project_root();
                    break;

                #endregion

                #region Variants

                case "variants":
                    print_variants();
                    break;

                case "variant.count":
                case "variants.count":
                    print_variant_count();
                    break;

                case "variant.first":
                case "variants.first":
                    print_first_variant();
                    break;

                case "variant.last":
                case "variants.last":
                    print_last_variant();
                    break;

                #endregion

                #region Platforms

                case "platforms":
                    print_platforms();
                    break;

                case "platform.count":
                case "platforms.count":
                    print_platform_count();
                    break;

                case "platforms.first":
                case "platform.first":
                    print_first_platform();
                    break;

                case "platforms.last":
                case "platform.last":
                    print_last_platform();
                    break;

                #endregion

                #region Context

                // Prints nothing when no target is selected.
                case "context":
                    print_context(SelectedTarget, Targets);
                    break;

                #endregion

                #region Features

                case "feature":
                case "features":
                    print_features();
                    break;

                case "feature.count":
                case "features.count":
                    print_feature_count();
                    break;

                #endregion

                #region CPU

                case "target":
				case "targets":
                    // Each target is printed with its variant and platform, while target.names
                    // below prints names only.
                    print_targets(Targets);
                    break;

                case "target.names":
				case "targets.names":
                    print_target_names(Targets);
                    break;

				case "targets.count":
                    print_target_count(Targets);
                    break;

				case "targets.first":
                    print_first_target();
                    break;

				case "targets.last":
                    print_last_target();
                    break;

                // The release CPU comes only from ReleaseCPU metadata, while the test CPU query
                // falls back to the CPU metadata.
                case "target.cpu.release":
                    print_release_cpu();
                    break;

                case "target.cpu.test":
                    print_test_cpu();
                    break;

                #endregion

                #region Tests

                case "tests":
                    print_tests(SelectedTarget, Targets, TestFilePrefix, ProjectRoot);
                    break;

                case "tests.count":
                case "test.count":
                    print_test_count(SelectedTarget, Targets, TestFilePrefix, ProjectRoot);
                    break;

                #endregion

                default:
                    // An unknown field aborts with the field as given, in quotes, followed by a
                    // question mark.
                    abort_with_error("'" + field + "' ?");
                    break;
            }
        }

        #region Tests

        /// <summary>
        /// Resolves the selected target by Identity, ignoring case, and asks TestFinder for test
        /// files under that target's TestFolders metadata. The lookup is relative to project_root
        /// and filtered by test_file_prefix. A missing selection or an unknown target aborts the
        /// query.
        /// </summary>
        private System.Collections.Generic.List<string> get_list_of_test_files(string selected_target, ITaskItem[] targets_item, string test_file_prefix, string project_root)
        {
            if (String.IsNullOrEmpty(selected_target))
                abort_with_error("for which target?");

            ITaskItem target = get_target_item(selected_target, targets_item);

            if (target == null) abort_with_error("target '" + selected_target + "' not found.");

            return TestFinder.FindTestFiles(target.GetMetadata("TestFolders"), project_root, test_file_prefix, false);
        }

        private void print_test_count(string selected_target, ITaskItem[] targets_item, string test_file_prefix, string project_root)
        {
            // Prints the count of discovered files without pruning them, since pruning does not
            // change the number.
            write_output(get_list_of_test_files(selected_target, targets_item, test_file_prefix, project_root).Count.ToString());
        }

        private void print_tests(string selected_target, ITaskItem[] targets_item, string test_file_prefix, string project_root)
        {
            System.Collections.Generic.List<string> test_files = get_list_of_test_files(selected_target, targets_item, test_file_prefix, project_root);

            test_files = prune_test_fies_to_namespace(test_files);

            foreach (string file in test_files)
                write_output((System.IO.Path.GetDirectoryName(file) + test_namespace_seperator + System.IO.Path.GetFileNameWithoutExtension(file)).Trim(test_namespace_seperator));
        }

        /// <summary>
        /// Strips the longest leading folder path shared by all files. With \ as separator,
        /// src\tests\a\t1.c and src\tests\b\t2.c share the character prefix src\tests\ (10 chars).
        /// The last separator sits at index 9, which yields src\tests after TrimEnd. Each file then
        /// becomes a\t1.c or b\t2.c. With a single file, the whole directory is stripped, leaving
        /// just the file name.
        /// </summary>
        private System.Collections.Generic.List<string> prune_test_fies_to_namespace(System.Collections.Generic.List<string> test_files)
        {
            // Returning early also keeps test_files[0] from being read on an empty list.
            if (test_files.Count < 1)
                return test_files;

            string sample = test_files[0];

            int length = 0;

            for (length = 0; length < sample.Length; length++)
            {
                bool allSame = true;

                foreach (string s in test_files)
                {
                    // This stops at the first position where any file differs or ends, so length
                    // then holds the common prefix length.
                    if (length >= s.Length || s[length] != sample[length])
                    {
                        allSame = false;
                        break;
                    }
                }

                if (!allSame)
                {
                    break;
                }
            }

            string subString = sample.Substring(0, length);
            // Cutting back to the last separator keeps a partly shared folder name, such as tests1
            // and tests2, from being split.
            length = subString.LastIndexOf(test_namespace_seperator);

            // A common prefix with no separator means no shared folder, so the list is returned
            // unchanged.
            if (length < 0)
                return test_files;

            subString = subString.Substring(0, length + 1).TrimEnd(test_namespace_seperator);

            System.Collections.Generic.List<string> newTestFiles = new System.Collections.Generic.List<string>();

            foreach (string s in test_files)
            {
                // Removing the shared path leaves a separator at the start of each remainder, and
                // Trim removes it.
                newTestFiles.Add(s.Substring(subString.Length).Trim(test_namespace_seperator));
            }

            return newTestFiles;
        }

        #endregion

        #region Project


        private void print_global_property(string property)
        {
            write_output(property);
        }

        #endregion

        #region Targets, Variants and Platforms

        /// <summary>
        /// Builds one TargetInformation per item from its Identity, Variant and Platform metadata,
        /// keeping item order.
        /// </summary>
        private System.Collections.Generic.List<Utils.TargetInformation> parse_targets(ITaskItem[] targets)
        {
            System.Collections.Generic.List<Utils.TargetInformation> output = new System.Collections.Generic.List<Utils.TargetInformation>();

            foreach (ITaskItem target in targets)
            {
                string name = target.GetMetadata("Identity");
                string variant = target.GetMetadata("Variant");
                string platform = target.GetMetadata("Platform");

                output.Add(new Utils.TargetInformation(name, variant, platform));
            }

            return output;
        }

        private void print_targets(ITaskItem[] targets_item)
        {
            System.Collections.Generic.List<Utils.TargetInformation> targets = parse_targets(targets_item);

            foreach (Utils.TargetInformation ti in targets)
            {
                // Each line reads as name (variant+platform), with empty parts left blank when
                // metadata is absent.
                write_output(ti.Name + " (" + ti.Variant + "+" + ti.Platform + ")");
            }
        }

        private void print_target_names(ITaskItem[] targets_item)
        {
            System.Collections.Generic.List<Utils.TargetInformation> targets = parse_targets(targets_item);

            foreach (Utils.TargetInformation ti in targets)
            {
                write_output(ti.Name);
            }
        }

        private void print_first_target()
        {
            write_output(Targets[0].GetMetadata("Identity"));
        }

        private void print_last_target()
        {
            write_output(Targets[Targets.Length - 1].GetMetadata("Identity"));
        }

        private void print_target_count(ITaskItem[] targets_item)
        {
            write_output(targets_item.Length.ToString());
        }

        private Utils.TargetInformation get_target(string name, ITaskItem[] targets_item)
        {
            // Matches the name ignoring case. List.Find returns the first match, or null when none
            // matches.
            return parse_targets(targets_item).Find(m => String.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region CPU

        private ITaskItem find_target_item(string name)
        {
            return get_target_item(name, Targets);
        }

        /// <summary>
        /// Linear search by Identity, ignoring case, that returns the first match or null. Callers
        /// treat null as an unknown target and abort.
        /// </summary>
        private ITaskItem get_target_item(string name, ITaskItem[] targets_item)
        {
            foreach (ITaskItem target in targets_item)
                if (String.Equals(target.GetMetadata("Identity"), name, StringComparison.OrdinalIgnoreCase))
                    return target;

            return null;
        }

        #endregion

        #region Features

        /// <summary>
        /// Prints the features in the selected target's feature folders as two lists, one found by
        /// folder convention and one by naming convention. The ignore paths are computed once and
        /// shared by both searches.
        /// </summary>
        private void print_features()
        {
            string[] directories = get_list_of_feature_folders();

            System.Collections.Generic.List<Feature> features = new System.Collections.Generic.List<Feature>();
            System.Collections.Generic.List<string> pathsToIgnore = finder.GetAListOfPathsToIgnore(directories);

            features = finder.FindByFolderConvention(directories, FeatureSourceName, FeatureFileExtension, pathsToIgnore);
            print_features_list("By Folder Convention", features);

            features = finder.FindByNamingConvention(directories, FeatureNamingPattern, pathsToIgnore);
            print_features_list("By Naming Convention", features);
        }

        private void print_feature_count()
        {
            System.Collections.Generic.List<Feature> features = new System.Collections.Generic.List<Feature>();
            string[] directories = get_list_of_feature_folders();
            System.Collections.Generic.List<string> pathsToIgnore = finder.GetAListOfPathsToIgnore(directories);

            features = finder.FindByFolderConvention(directories, FeatureSourceName, FeatureFileExtension, pathsToIgnore);
            features.AddRange(finder.FindByNamingConvention(directories, FeatureNamingPattern, pathsToIgnore));
            // The count adds a third search, naming convention over SourcePaths, which
            // print_features does not run. The three result lists are concatenated before
            // counting.
            features.AddRange(finder.FindByNamingConvention(SourcePaths, FeatureNamingPattern, pathsToIgnore));

            write_output(features.Count.ToString());
        }

        #endregion

        #region Folders and Files

        /// <summary>
        /// Reads the selected target's FeatureFolders metadata and converts it to absolute paths
        /// relative to ProjectRoot. Distinct then drops entries that are exactly equal.
        /// </summary>
        private string[] get_list_of_feature_folders()
        {
            if (String.IsNullOrEmpty(SelectedTarget))
                abort_with_error("for which target?");

            ITaskItem target = get_target_item(SelectedTarget, Targets);

            if (target == null) abort_with_error(SelectedTarget + " - target not found.");

            string item = target.GetMetadata("FeatureFolders");

            System.Collections.Generic.IEnumerable<string> folders;

            RelativeToAbsolutePathConverter.Convert(item, ProjectRoot, out folders);

            folders = folders.Distinct();

            return folders.ToArray();
        }

        private void print_features_list(string header, System.Collections.Generic.List<Feature> features)
        {
            // The list is rebound to a sorted copy ordered by Name, so the caller's list is
            // untouched. An empty list prints not even its header.
            features = features.OrderBy<Feature, string>(f => f.Name).ToList();

            if (features.Count > 0)
            {
                write_output(header);

                foreach (Feature f in features)
                    write_output("\t" + f.Name);
            }
        }

        private string get_relative_path(string root, string path)
        {
            if (!String.IsNullOrEmpty(root) && !String.IsNullOrEmpty(path))
            {
                int index = path.IndexOf(root);

                if (index > -1)
                    path = "\\" + path.Substring(root.Length, path.Length - root.Length).Trim(' ', '\\');
                
                return path;
            }

            return String.Empty;
        }

        private string[] relative_to_absolute_path(string[] paths)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            
            foreach (string path in paths)
                list.Add(this.relative_to_absolute_path(path));

            return list.ToArray();
        }

        /// <summary>
        /// Path.GetFullPath resolves a relative path against the process's current directory, not
        /// ProjectRoot. A null or empty path becomes an empty string, so later code never sees
        /// null.
        /// </summary>
        private string relative_to_absolute_path(string path)
        {
            if (!string.IsNullOrEmpty(path))
                return System.IO.Path.GetFullPath(path);

            return string.Empty;
        }

        #endregion

        #region Platforms

        private void print_first_platform()
        {
            // abort_with_error throws, so the indexing below runs only when at least one platform
            // exists.
            if (this.Platforms == null || this.Platforms.Length == 0)
                this.abort_with_error("no platforms defined.");

            this.write_output(this.Platforms[0].GetMetadata("Identity"));
        }

        private void print_last_platform()
        {
            if (this.Platforms == null || this.Platforms.Length == 0)
                this.abort_with_error("no platforms defined.");

            this.write_output(this.Platforms[Platforms.Length - 1].GetMetadata("Identity"));
        }

        #endregion

        #region Context

        /// <summary>
        /// A target that is not found is reported as a normal output line, not an error, so the
        /// task still succeeds.
        /// </summary>
        private void print_context(string selected_target, ITaskItem[] targets_item)
        {
            if (!String.IsNullOrEmpty(selected_target))
            {
                Utils.TargetInformation target_information = get_target(selected_target, targets_item);

                if (target_information != null)
                    write_output(target_information.ToString());
                else
                    write_output(selected_target + " - target not found.");
            }
        }

        #endregion

        #region OutputUtils

        private static string string_array_to_string(string[] array)
        {
            string output = String.Empty;

            foreach (string elem in array)
                output += elem + ", ";

            return output.Trim(' ', ',');
        }

        private void print_project_root()
        {
            write_output(ProjectRoot);
        }
        
        private void print_project_name()
        {
            write_output(this.ProjectName);
        }

        private void print_platforms()
        {
            // A missing platform list prints nothing here, while the platform count query prints 0
            // for it.
            if (this.Platforms != null)
            {
                foreach (ITaskItem platform in this.Platforms)
                    write_output(platform.GetMetadata("Identity"));
            }
        }

        private void print_variants()
        {
            foreach (ITaskItem variant in Variants)
                write_output(variant.GetMetadata("Identity"));
        }

        private void print_platform_count()
        {
            if (this.Platforms == null)
                this.write_output("0");
            else
                this.write_output(this.Platforms.Length.ToString());
        }

        private void print_variant_count()
        {
            this.write_output(this.Variants.Length.ToString());
        }

        private void print_release_cpu()
        {
            // With no selection and several targets, the query is ambiguous and aborts. With no
            // selection and no targets, the lookup below finds nothing and aborts as not found.
            if (String.IsNullOrEmpty(this.SelectedTarget) && this.Targets.Length > 1)
                this.abort_with_error("for which target?");

            ITaskItem target = find_target_item(SelectedTarget);

            if (target == null) abort_with_error(SelectedTarget + " - target not found.");

            this.write_output(target.GetMetadata("ReleaseCPU"));
        }

        private void print_test_cpu()
        {
            if (String.IsNullOrEmpty(this.SelectedTarget) && this.Targets.Length > 1)
                this.abort_with_error("for which target?");

            ITaskItem target = find_target_item(SelectedTarget);

            if (target == null) abort_with_error(SelectedTarget + " - target not found.");

            string testCPU = target.GetMetadata("TestCPU");

            // GetMetadata returns an empty string for metadata that is not defined, so an absent
            // TestCPU falls back to CPU.
            if (String.IsNullOrEmpty(testCPU))
                testCPU = target.GetMetadata("CPU");

            this.write_output(testCPU);
        }

        private void print_first_variant()
        {
            this.write_output(this.Variants[0].GetMetadata("Identity"));
        }

        private void print_last_variant()
        {
            this.write_output(this.Variants[Variants.Length - 1].GetMetadata("Identity"));
        }

        private ITaskItem find_variant(string name)
        {
			if (string.IsNullOrWhiteSpace(name) && this.Variants.Length == 1)
            	return this.Variants[0];

            foreach (ITaskItem variant in this.Variants)
                if (variant.GetMetadata("Variant").ToLower() == name)
                    return variant;

            return null;
        }

        #endregion

        #region OutputAPIs

        private void write_output(string output)
        {
            // Query results are logged at high importance so that they appear even at minimal
            // verbosity.
            Log.LogMessage(MessageImportance.High, output);
        }

        private void write_output(string format, Object arg)
        {
            Log.LogMessage(MessageImportance.High, String.Format(format, arg));
        }

        /// <summary>
        /// The platform's directory separator is used when joining and trimming test paths, so
        /// printed test names follow the platform's separator.
        /// </summary>
        private char test_namespace_seperator = System.IO.Path.DirectorySeparatorChar;

        /// <summary>
        /// This always throws, so callers need no return after calling it. Execute catches the
        /// exception and logs only its message.
        /// </summary>
        private void abort_with_error(String output)
        {
			throw new InvalidArgumentsException(output);
        }

        private void abort_with_error(string format, object arg)
        {
			throw new InvalidArgumentsException(string.Format(format, arg));
        }
        #endregion

    }
}
