/*
 * Checks that a feature's C source supports the current variant and platform, and builds the final
 * preprocessor define list for it. Execute parses the file into executable blocks. It feeds each
 * block's options through parse_build_configs into four shared lists: platforms, variants,
 * declared defines and imported-define requests. It then checks the current configuration with
 * list_contains. The define list is built in a fixed order: baseline defines first, then declared
 * defines not already in the baseline, then environment overrides for requested imports; the
 * result is formatted into ParsedDefines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;


using HalwayiCore.Parsers;
using HalwayiCore.Utils;
using elteNo.Utils;

using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;


namespace elteNo.Features
{
    public class FeatureBuildConfigValidatorTask
        : Task
    {
        /// <summary>
        /// Optional. When it is null, empty or whitespace, Execute succeeds at once and leaves
        /// ParsedDefines unset.
        /// </summary>
        public string FeatureCFile { get; set; }

        #region Required Properties
        [Required]
        public string TargetName { get; set; }

        [Required]
        public string VariantName { get; set; }

        [Required]
        public string PlatformName { get; set; }

        [Required]
        public string FeatureName { get; set; }

        /// <summary>
        /// Raw define list, parsed through an Option named "defines". These values take priority
        /// over the defines declared in the file.
        /// </summary>
        [Required]
        public string BaselineDefines { get; set; }
        #endregion

        #region Output Properties
        [Output]
        public string ParsedDefines { get; set; }
        #endregion

        /// <summary>
        /// Returns false only for an unsupported variant or platform. Exceptions from reading or
        /// parsing the file propagate to MSBuild instead.
        /// </summary>
        public override bool Execute()
        {
            // Blank files don't have the metadata declared, don't bother.
            if (string.IsNullOrEmpty(FeatureCFile) || string.IsNullOrWhiteSpace(FeatureCFile))
                return true;            

            CFileParser parser = new CFileParser(new OptionParser());
            string file_contents = File.ReadAllText(FeatureCFile);
            List<ExecutableBlock> blocks = parser.ParseExecutableBlocks(file_contents);

            List<string> supported_platforms = new List<string>();
            List<string> supported_variants = new List<string>();

            List<Define> declared_defines = new List<Define>();
            List<Define> requested_imported_defines = new List<Define>();
            List<Define> baseline_defines = new List<Define>();
            parse_defines(baseline_defines, BaselineDefines);

            foreach (ExecutableBlock block in blocks)
            {
                if (block.IsMultiline && block.Lines.Length > 0)
                {
                    AllOptions options = block.AttemptToParseAllOptions();
                    // For a multiline block whose options report a first positional argument, the
                    // options are parsed again with 1 passed in, and only that second result is
                    // used.
                    if(options.HasArg0)
                    {
                        options = block.AttemptToParseAllOptions(1);
                    }
                    parse_build_configs(supported_platforms, supported_variants, declared_defines, requested_imported_defines, options);
                }
                else
                {
                    AllOptions options = block.AttemptToParseAllOptions();
                    parse_build_configs(supported_platforms, supported_variants, declared_defines, requested_imported_defines, options);
                }
               
            }

            string current_variant = VariantName;
            string current_platform = PlatformName;

            // An empty supported list counts as unrestricted, so a file that declares no variants
            // accepts every variant. The current name is lowercased before comparison.
            if(!list_contains(supported_variants, current_variant)
                || !list_contains(supported_platforms, current_platform))
            {
                LogError(FeatureName + " does not support current target (variant+platform) configuration (" + TargetName + " = " + current_variant + "+" + current_platform + ").");
                return false;
            }

            // Overrides.
            List<Define> combined_defines = new List<Define>(baseline_defines);
            
            // Then add the actual defines found in this included .c file.            
            foreach (Define define in declared_defines)
                if (!define.PresentInCollection(baseline_defines))
                    combined_defines.Add(define);

            // Merge in all imported defines found in the environment, replacing the values of existing ones.
            IDictionary env_vars = Environment.GetEnvironmentVariables();
            // Example: baseline A=1, the file defines A=2 and B, and an import of A is requested
            // with environment A=5. Combined starts as A=1, adds B (A is skipped because it is
            // already in the baseline), then A becomes 5.
            foreach (Define imported_define in requested_imported_defines)
            {
                // A requested import whose name is not in the environment is dropped entirely.
                if(env_vars.Contains(imported_define.Key))
                {
                    Define existing_define = Define.FindInCollection(imported_define.Key, combined_defines);
                    if(existing_define != null)
                    {
                        existing_define.Value = env_vars[imported_define.Key].ToString();
                    }
                    else
                    {
                        // The requested Define object itself is given the environment string and
                        // added to the list.
                        imported_define.Value = env_vars[imported_define.Key].ToString();
                        combined_defines.Add(imported_define);
                    }
                }
            }

            // BuildUtils formats the defines in list order: baseline first, then declared, then
            // newly imported.
            ParsedDefines = BuildUtils.FormatDirectivesFromList(combined_defines);
            return true;
        }

        /// <summary>
        /// Each array lists the accepted option keys for one category, and the whole array is
        /// handed to FindOption.
        /// </summary>
        private static string[] _variants_aliases = new string[] { "variants", "variant" };
        private static string[] _platform_aliases = new string[] { "platforms", "platform" };
        private static string[] _builds_for_aliases = new string[] { "builds_for", "builds", "builds_on" };
        private static string[] _defines_aliases = new string[] { "defines", "define" };
        private static string[] _import_defines_aliases = new string[] { "import_defines", "imported_defines", "imports_defines", "import_define", "imported_define", "imports_define" };

        private static void parse_build_configs(
            List<string> supported_platforms,
            List<string> supported_variants,
            List<Define> declared_defines,
            List<Define> requested_imported_defines,
            AllOptions all_options)
        {
            // These calls append, so values from every block accumulate and duplicates are kept.
            parse_values_to_list(supported_variants, all_options.FindOption(_variants_aliases));
            parse_values_to_list(supported_platforms, all_options.FindOption(_platform_aliases));

            Option combined = all_options.FindOption(_builds_for_aliases);
            if (combined != null)
            {
                foreach (string config in combined.Values)
                {
                    // "Debug+ARM" adds "debug" to variants and "arm" to platforms. "Debug" alone
                    // adds only the variant.
                    string[] parts = config.Split(new char[] { '+' });

                    if (parts.Length == 0)
                    {
                        continue;
                    }

                    supported_variants.Add(parts[0].ToLower());
                    if (parts.Length > 1)
                        supported_platforms.Add(parts[1].ToLower());
                }
            }
            parse_defines(declared_defines, all_options.FindOption(_defines_aliases));
            parse_defines(requested_imported_defines, all_options.FindOption(_import_defines_aliases));
        }

        /// <summary>
        /// ValuesDowncased adds lowercased values, which matches list_contains lowering the current
        /// name.
        /// </summary>
        private static void parse_values_to_list(List<string> values_list, Option option)
        {
            if(option != null)
                values_list.AddRange(option.ValuesDowncased);
        }

        private static void parse_defines(List<Define> defines_list, Option option)
        {
            if(option != null)
            {
                foreach (string define in option.Values)
                    defines_list.Add(BuildUtils.ParseDefine(define));
            }
        }

        /// <summary>
        /// Overload for a raw string: the text is wrapped in an Option so it is split the same way
        /// as option values.
        /// </summary>
        private static void parse_defines(List<Define> defines_list, string raw_values)
        {
            Option option = new Option("defines", raw_values);
            foreach (string define in option.Values)
                defines_list.Add(BuildUtils.ParseDefine(define));
        }


        private static bool list_contains(List<string> list, string value)
        {
            if (list.Count == 0)
                return true;
            return list.Contains(value.ToLower());
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }

        private void LogError(string error_message)
        {
            Log.LogError(error_message);
        }
    }
}
