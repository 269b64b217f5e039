/*
 * Turns MSBuild target items into fully resolved target items that carry CPU, toolchain, compiler
 * and linker argument, timeout, path, folder list and define metadata. ParseTargets reads each
 * target's variant and platform names, figure_out_variant_platform matches them against the
 * Variants and Platforms lists, and create_target_item merges metadata from the target, variant
 * and platform items. When those items leave a value empty, it falls back to the KnownToolChains
 * items or the defaults passed to the constructor. Every validation failure goes through error,
 * which throws TaskErrorException, so the first bad target stops the whole parse.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;


namespace elteNo.Utils
{
    /// <summary>
    /// Holds the raw item lists and defaults passed to the constructor; ParseTargets is the only
    /// public method that uses them.
    /// </summary>
    public class TargetParser
    {
        /// <summary>
        /// Each item's Identity becomes the target name, and its Variant (or Var) and Platform
        /// metadata select entries from Variants and Platforms.
        /// </summary>
        public ITaskItem[] Targets { get; set; }
        public ITaskItem[] Variants { get; set; }
        /// <summary>
        /// Matched by Identity, ignoring case; when exactly one platform is defined, it is used for
        /// any target whose named platform is not found.
        /// </summary>
        public ITaskItem[] Platforms { get; set; }
        /// <summary>
        /// Text replaced by the platform name in every combined metadata value, including folder
        /// lists and defines; it must be non-null and non-empty, because String.Replace throws for
        /// either.
        /// </summary>
        public string PlatformNameToken { get; set; }
        /// <summary>
        /// Fallback source, matched by Identity ignoring case, for default compiler and linker
        /// args, default timeout periods and candidate install directories listed in KnownPaths; it
        /// is also passed to ToolchainDiscoveryTask.FindToolchain for CPU-based toolchain lookup.
        /// </summary>
        public ITaskItem[] KnownToolChains { get; set; }

        /// <summary>
        /// Used only when neither the variant nor the platform sets GhostTimeoutPeriod.
        /// </summary>
        public string DefaultGhostTimeoutPeriod { get; set; }
        public string DefaultSimulatorTimeoutPeriod { get; set; }

        /// <summary>
        /// When non-empty, every produced item gets GhostToolchain plus release and test ghost
        /// compiler and linker args; when empty, none of that metadata is set.
        /// </summary>
        public string GhostToolchain { get; set; }

        /// <summary>
        /// Only stores the arguments; nothing is checked until ParseTargets runs.
        /// </summary>
        public TargetParser(
            ITaskItem[] targets,
            ITaskItem[] variants,
            ITaskItem[] platforms,
            ITaskItem[] known_tool_chains,
            string platform_name_token,
            string default_ghost_timeout_period,
            string default_simulator_timeout_period,
            string ghost_toolchain
            )
        {
            Targets = targets;
            Variants = variants;
            Platforms = platforms;
            KnownToolChains = known_tool_chains;
            PlatformNameToken = platform_name_token;
            DefaultGhostTimeoutPeriod = default_ghost_timeout_period;
            DefaultSimulatorTimeoutPeriod = default_simulator_timeout_period;
            GhostToolchain = ghost_toolchain;
        }

        /// <summary>
        /// Builds one TaskItem per entry in Targets, in the same order, so the caller either gets a
        /// full list or a TaskErrorException from the first target that fails validation.
        /// </summary>
        public List<TaskItem> ParseTargets()
        {
            List<TaskItem> targets_to_return = new List<TaskItem>();
            // error throws, so the loop below never runs over a null or empty Targets.
            if (Targets == null || Targets.Length == 0)
                error("no targets defined.");


            foreach (ITaskItem target_item in Targets)
            {
                string target_name = target_item.GetMetadata("Identity");
                // Variant metadata takes precedence; Var is read only when Variant is empty.
                string variant_name = parse_variant_name(target_item);
                string platform_name = parse_platform_name(target_item);
                ITaskItem variant; ITaskItem platform;
                // After this call both out values are non-null, because every case where a variant
                // or platform stays unresolved ends in error.
                figure_out_variant_platform(target_name, variant_name, platform_name, out variant, out platform);
                targets_to_return.Add(create_target_item(target_item, variant, platform, target_name, variant_name, platform_name));
            }


            return targets_to_return;
        }

        /// <summary>
        /// Fills every metadata value of one target. The order matters: CPUs are resolved before
        /// toolchains, because figure_out_toolchains discovers missing toolchains from the CPUs,
        /// and the toolchains must be known before their args, timeouts and paths can fall back to
        /// the matching KnownToolChains entry.
        /// </summary>
        private TaskItem create_target_item(ITaskItem target_config, ITaskItem variant_config, ITaskItem platform_config, string target_name, string variant_name, string platform_name)
        {
            TaskItem target_item_to_return = new TaskItem(target_name);

            target_item_to_return.SetMetadata("Variant", variant_name);
            target_item_to_return.SetMetadata("Platform", platform_name);
            target_item_to_return.SetMetadata("Switch", figure_out_switch(target_config, variant_config, platform_config, target_name, variant_name));
            string test_cpu; string release_cpu;
            // figure_out_cpus returns only true; its failures throw instead.
            if(!figure_out_cpus(platform_name, platform_config, out test_cpu, out release_cpu))
                return null;
            target_item_to_return.SetMetadata("TestCPU", test_cpu);
            target_item_to_return.SetMetadata("ReleaseCPU", release_cpu);
            // Copied from the platform as is, with no fallback.
            target_item_to_return.SetMetadata("CPUMake", platform_config.GetMetadata("CPUMake"));
            string release_tool_chain; string test_tool_chain;
            string ghost_toolchain = GhostToolchain;
            if (!figure_out_toolchains(platform_name, platform_config, out release_tool_chain, out test_tool_chain, release_cpu, test_cpu))
                return null;
            if (!String.IsNullOrEmpty(ghost_toolchain))
            {
                target_item_to_return.SetMetadata("GhostToolchain", ghost_toolchain);

                // Lookup order: platform ReleaseGhostCompilerArgs, platform GhostCompilerArgs,
                // variant ReleaseGhostCompilerArgs, variant GhostCompilerArgs, then
                // DefaultCompilerArgs of the known toolchain matching GhostToolchain. For example,
                // if only the variant sets GhostCompilerArgs to "-O0", the result is "-O0".
                string ghost_compiler_args = figure_out_config_value(
                    ghost_toolchain,
                    platform_config,
                    "DefaultCompilerArgs",
                    "GhostCompilerArgs",
                    "ReleaseGhostCompilerArgs",
                    variant_config);
                string ghost_linker_args = figure_out_config_value(
                    ghost_toolchain,
                    platform_config,
                    "DefaultLinkerArgs",
                    "GhostLinkerArgs",
                    "ReleaseGhostLinkerArgs",
                    variant_config);

                target_item_to_return.SetMetadata("ReleaseGhostCompilerArgs", ghost_compiler_args);
                target_item_to_return.SetMetadata("ReleaseGhostLinkerArgs", ghost_linker_args);

                // Same chain with the test-specific key; GhostCompilerArgs and GhostLinkerArgs are
                // shared by release and test and apply whenever the specific key is empty.
                ghost_compiler_args = figure_out_config_value(
                     ghost_toolchain,
                     platform_config,
                     "DefaultCompilerArgs",
                     "GhostCompilerArgs",
                     "TestGhostCompilerArgs",
                     variant_config);
                ghost_linker_args = figure_out_config_value(
                    ghost_toolchain,
                    platform_config,
                    "DefaultLinkerArgs",
                    "GhostLinkerArgs",
                    "TestGhostLinkerArgs",
                    variant_config);
                target_item_to_return.SetMetadata("TestGhostCompilerArgs", ghost_compiler_args);
                target_item_to_return.SetMetadata("TestGhostLinkerArgs", ghost_linker_args);
            }



            // Release metadata is set only after figure_out_toolchains has filled
            // release_tool_chain, either from the platform or by discovery.
            target_item_to_return.SetMetadata("ReleaseToolChain", release_tool_chain);
            // Uses the platform's ReleaseToolChainTimeoutPeriod when present, otherwise the
            // DefaultTimeoutPeriod of the matching known toolchain, otherwise an empty string.
            target_item_to_return.SetMetadata("ReleaseToolChainTimeoutPeriod", figure_out_toolchain_timeout_period(release_tool_chain, "ReleaseToolChainTimeoutPeriod", platform_config));
            // No variant_config is passed here, so native args come only from the platform or the
            // toolchain default; unlike the ghost args, variant metadata is never consulted for
            // them.
            target_item_to_return.SetMetadata("ReleaseNativeCompilerArgs", figure_out_config_value(
                release_tool_chain,
                platform_config,
                "DefaultCompilerArgs",
                "NativeCompilerArgs",
                "ReleaseNativeCompilerArgs"
                ));
            target_item_to_return.SetMetadata("ReleaseNativeLinkerArgs", figure_out_config_value(
                release_tool_chain,
                platform_config,
                "DefaultLinkerArgs",
                "NativeLinkerArgs",
                "ReleaseNativeLinkerArgs"
                ));
            // A platform ToolChainPath wins for both release and test; otherwise this is the first
            // existing directory from the toolchain's KnownPaths.
            string toolchain_path = figure_out_toolchain_path(platform_config, release_tool_chain, platform_name);
            if (String.IsNullOrEmpty(toolchain_path))
                error(platform_name + ": could not automatically determine path for '" + release_tool_chain + "' toolchain");
            target_item_to_return.SetMetadata("ReleaseToolChainPath", toolchain_path);
            target_item_to_return.SetMetadata("TestToolChain", test_tool_chain);
            target_item_to_return.SetMetadata("TestToolChainTimeoutPeriod", figure_out_toolchain_timeout_period(test_tool_chain, "TestToolChainTimeoutPeriod", platform_config));
            target_item_to_return.SetMetadata("TestNativeCompilerArgs", figure_out_config_value(
                test_tool_chain,
                platform_config,
                "DefaultCompilerArgs",
                "NativeCompilerArgs",
                "TestNativeCompilerArgs"
                ));
            target_item_to_return.SetMetadata("TestNativeLinkerArgs", figure_out_config_value(
                test_tool_chain,
                platform_config,
                "DefaultLinkerArgs",
                "NativeLinkerArgs",
                "TestNativeLinkerArgs"
                ));
            // Resolved again for the test toolchain, which can differ from the release one when
            // the two CPUs differ.
            toolchain_path = figure_out_toolchain_path(platform_config, test_tool_chain, platform_name);
            if (String.IsNullOrEmpty(toolchain_path))
            {
                error(platform_name + "': coult not automatically find path for '" + test_tool_chain + "' toolchain");
                return null;
            }
            target_item_to_return.SetMetadata("TestToolChainPath", toolchain_path);
            // Precedence is variant, then platform, then the constructor default.
            target_item_to_return.SetMetadata("GhostTimeoutPeriod", get_assertive_metadata_value(platform_config, variant_config, "GhostTimeoutPeriod", DefaultGhostTimeoutPeriod));
            target_item_to_return.SetMetadata("SimulatorTimeoutPeriod", get_assertive_metadata_value(platform_config, variant_config, "SimulatorTimeoutPeriod", DefaultSimulatorTimeoutPeriod));
            // Each list joins the target, platform and variant values in that order, separated by
            // ';', with PlatformNameToken replaced by the platform name.
            target_item_to_return.SetMetadata("TestFolders", get_combined_metadata_value(target_config, variant_config, platform_config, platform_name, "TestFolders"));
            target_item_to_return.SetMetadata("NativeSupportFolders", get_combined_metadata_value(target_config, variant_config, platform_config, platform_name, "NativeSupportFolders"));
            target_item_to_return.SetMetadata("GhostSupportFolders", get_combined_metadata_value(target_config, variant_config, platform_config, platform_name, "GhostSupportFolders"));
            target_item_to_return.SetMetadata("SupportFolders", get_combined_metadata_value(target_config, variant_config, platform_config, platform_name, "SupportFolders"));
            target_item_to_return.SetMetadata("NativeSourceFolders", get_combined_metadata_value(target_config, variant_config, platform_config, platform_name, "NativeSourceFolders"));
            target_item_to_return.SetMetadata("GhostSourceFolders", get_combined_metadata_value(target_config, variant_config, platform_config, platform_name, "GhostSourceFolders"));
            target_item_to_return.SetMetadata("SourceFolders", get_combined_metadata_value(target_config, variant_config, platform_config, platform_name, "SourceFolders"));
            target_item_to_return.SetMetadata("IncludeFolders", get_combined_metadata_value(target_config, variant_config, platform_config, platform_name, "IncludeFolders"));
            target_item_to_return.SetMetadata("FeatureFolders", get_combined_metadata_value(target_config, variant_config, platform_config, platform_name, "FeatureFolders"));
            target_item_to_return.SetMetadata("Recipes", get_combined_metadata_value		(target_config, variant_config, platform_config, platform_name, "Recipes"));
            target_item_to_return.SetMetadata("ToolScripts", get_combined_metadata_value	(target_config, variant_config, platform_config, platform_name, "ToolScripts"));
            // Each generate_defines call appends the platform, variant and target name defines.
            // For example, with Defines "A", TestDefines "B=1", platform x86, variant debug and
            // target app, the result is "A;__X86__;__DEBUG__;__APP__;B
            // 1;__X86__;__DEBUG__;__APP__".
            string test_defines = generate_defines(target_config, variant_config, platform_config, target_name, variant_name, platform_name, "Defines");
            test_defines += ";" + generate_defines(target_config, variant_config, platform_config, target_name, variant_name, platform_name, "TestDefines");
            target_item_to_return.SetMetadata("TestDefines", test_defines);
            // Built the same way as TestDefines, but with ReleaseDefines as the second half.
            string release_defines = generate_defines(target_config, variant_config, platform_config, target_name, variant_name, platform_name, "Defines");
            release_defines += ";" + generate_defines(target_config, variant_config, platform_config, target_name, variant_name, platform_name, "ReleaseDefines");
            target_item_to_return.SetMetadata("ReleaseDefines", release_defines);

            return target_item_to_return;
        }

        /// <summary>
        /// Rejects any name that contains a space or ';', since those characters separate entries
        /// when the joined metadata strings are split. The method then resolves the variant and
        /// platform items.
        /// </summary>
        private void figure_out_variant_platform(
            string target_name, string variant_name, string platform_name,
            out ITaskItem variant, out ITaskItem platform)
        {
            if (target_name.IndexOfAny(new[] { ' ', ';' }) >= 0)
                this.error(target_name + ": name cannot contain following characters: [';', ' '].");
            if (variant_name.IndexOfAny(new[] { ' ', ';' }) >= 0)
                this.error(variant_name + ": name cannot contain following characters: [';', ' '].");
            if (platform_name.IndexOfAny(new[] { ' ', ';' }) >= 0)
                this.error(platform_name + ": name cannot contain following characters: [';', ' '].");
            // A direct case-insensitive lookup is tried before any fallback.
            platform = find_platform(Platforms, platform_name);
            variant = find_variant(Variants, variant_name);

            // An empty or whitespace name always fails. A named but unknown platform falls back to
            // the only platform when exactly one is defined; for example, Platform "arm" with
            // Platforms {x86} resolves to x86.
            if (platform == null)
                if (String.IsNullOrEmpty(platform_name) || String.IsNullOrWhiteSpace(platform_name))
                    error(target_name + ": no platform defined");
                else if (Platforms.Length == 1)
                    platform = Platforms[0];
                else
                    error(target_name + ": could not locate platform '" + platform_name + "'");

            // Same rules as the platform lookup, applied to Variants.
            if (variant == null)
                if (String.IsNullOrEmpty(variant_name) || String.IsNullOrWhiteSpace(variant_name))
                    error(target_name + ": no variant defined");
                else if (Variants.Length == 1)
                    variant = Variants[0];
                else
                    error(target_name + ": could not locate variant '" + variant_name + "'");

        }

        /// <summary>
        /// Every validation failure ends here; the exception propagates out of ParseTargets, so
        /// code after an error call in the same branch does not run.
        /// </summary>
        private void error(string message)
        {
            throw new TaskErrorException(message);
        }

        /// <summary>
        /// Accepts either Variant or the shorter Var metadata key.
        /// </summary>
        private static string parse_variant_name(ITaskItem target)
        {
            string variant_name = target.GetMetadata("Variant");
            if (String.IsNullOrEmpty(variant_name))
                variant_name = target.GetMetadata("Var");
            return variant_name;
        }

        private static string parse_platform_name(ITaskItem target)
        {
            return target.GetMetadata("Platform");
        }

        /// <summary>
        /// A platform may give ToolChain or the pair ReleaseToolChain/TestToolChain, but not
        /// ToolChain together with either of them. When only one of the pair is set, it fills the
        /// other. Whatever is still empty is discovered from the corresponding CPU through
        /// ToolchainDiscoveryTask.FindToolchain.
        /// </summary>
        private bool figure_out_toolchains(string platform_name, ITaskItem platform_config, out string release_tool_chain, out string test_tool_chain, string release_cpu, string test_cpu)
        {
            string common_tool_chain = platform_config.GetMetadata("ToolChain");
            release_tool_chain = platform_config.GetMetadata("ReleaseToolChain");
            test_tool_chain = platform_config.GetMetadata("TestToolChain");

            if(
                (!String.IsNullOrEmpty(common_tool_chain) && !String.IsNullOrEmpty(release_tool_chain))
                || (!String.IsNullOrEmpty(common_tool_chain) && !String.IsNullOrEmpty(test_tool_chain))
                )
            {
                error("'" + platform_name + "' platform cannot define ToolChain and ReleaseToolChain or ToolChain and TestToolChain simultaneously.");
                return false;
            }

            // The conflict check has passed, so the release and test values are empty here and
            // both become the common toolchain.
            if (!String.IsNullOrEmpty(common_tool_chain))
            {
                if (String.IsNullOrEmpty(release_tool_chain))
                    release_tool_chain = common_tool_chain;
                if (String.IsNullOrEmpty(test_tool_chain))
                    test_tool_chain = common_tool_chain;
            }
            else
            {
                // With only ReleaseToolChain "gcc" set, test becomes "gcc" too; if both are empty,
                // they stay empty for discovery below.
                if (String.IsNullOrEmpty(release_tool_chain))
                    release_tool_chain = test_tool_chain;
                else if (String.IsNullOrEmpty(test_tool_chain))
                    test_tool_chain = release_tool_chain;
            }

            // Discovery runs per CPU, so release and test can get different toolchains when their
            // CPUs differ.
            if (String.IsNullOrEmpty(test_tool_chain))
                test_tool_chain = ToolchainDiscoveryTask.FindToolchain(KnownToolChains, test_cpu);
            if (String.IsNullOrEmpty(release_tool_chain))
                release_tool_chain = ToolchainDiscoveryTask.FindToolchain(KnownToolChains, release_cpu);


            // Reaching the end means both toolchains are non-empty.
            if (String.IsNullOrEmpty(test_tool_chain))
            {
                error("Platform '" + platform_name + "': Could not automatically determine TestToolchain for '" + test_cpu + "'.");
                return false;
            }
            else if (String.IsNullOrEmpty(release_tool_chain))
            {
                error("Platform '" + platform_name + "': Could not automatically determine ReleaseToolchain for '" + release_cpu + "'.");
                return false;
            }
            return true;
        }

        private string figure_out_compiler_args(ITaskItem platform_config, string compiler_marker)
        {
            return figure_out_args(platform_config, compiler_marker, "NativeCompilerArgs");
        }

        private string figure_out_linker_args(ITaskItem platform_config, string linker_marker)
        {
            return figure_out_args(platform_config, linker_marker, "NativeLinkerArgs");
        }

        private string figure_out_args(ITaskItem platform_config, string marker, string default_marker)
        {
            string to_return = platform_config.GetMetadata(marker);
            if (String.IsNullOrEmpty(to_return))
                to_return = platform_config.GetMetadata(default_marker);
            return to_return;
        }

        /// <summary>
        /// Follows the same rules as the toolchains, but with no discovery step: CPU conflicts with
        /// TestCPU or ReleaseCPU, and one of the pair fills the other. For example, TestCPU
        /// "cortex-m4" alone gives both CPUs "cortex-m4". Only CPU is trimmed.
        /// </summary>
        private bool figure_out_cpus(string platform_name, ITaskItem platform_config, out string test_cpu, out string release_cpu)
        {
            string common_cpu = platform_config.GetMetadata("CPU").Trim();
            test_cpu = platform_config.GetMetadata("TestCPU");
            release_cpu = platform_config.GetMetadata("ReleaseCPU");
            if (
                ((!String.IsNullOrEmpty(common_cpu) && !String.IsNullOrEmpty(release_cpu))
                || (!String.IsNullOrEmpty(common_cpu) && !String.IsNullOrEmpty(test_cpu)))
                )
            {
                error(platform_name + ": cannot define CPU and ReleaseCPU or CPU and TestCPU simultaneously");

            }



            // This copies only when exactly one of ReleaseCPU and TestCPU is set; if both are
            // empty, the checks below throw.
            if (String.IsNullOrEmpty(common_cpu))
            {
                if (String.IsNullOrEmpty(release_cpu))
                    release_cpu = test_cpu;
                else if (String.IsNullOrEmpty(test_cpu))
                    test_cpu = release_cpu;
            }

            if (String.IsNullOrEmpty(common_cpu))
            {
                if (String.IsNullOrEmpty(release_cpu))
                    error(platform_name + ": could not determine ReleaseCPU from what has been provided");
                if (String.IsNullOrEmpty(test_cpu))
                    error(platform_name + ": could not determine TestCPU from what has been provided");
            }
            else
            {
                // The conflict check has passed, so the CPU value is the only source and overrides
                // nothing.
                test_cpu = common_cpu;
                release_cpu = common_cpu;
            }


            return true;
        }

        /// <summary>
        /// Joins the combined metadata for metadata_value with the platform, variant and target
        /// define names. It then splits on ';', trims each entry, drops empty ones and replaces '='
        /// with a space. For example, "FOO=1; BAR" for platform x86, variant debug and target app
        /// gives "FOO 1;BAR;__X86__;__DEBUG__;__APP__".
        /// </summary>
        private string generate_defines(
            ITaskItem target_config, ITaskItem variant_config, ITaskItem platform_config, string target_name, string variant_name, string platform_name, string metadata_value)
        {
            string defines;
            string target_define = transform_to_define(target_name);
            string variant_define = transform_to_define(variant_name);
            string platform_define = transform_to_define(platform_name);

            defines = get_combined_metadata_value(target_config, variant_config, platform_config, platform_name, metadata_value) + ";" +
                platform_define + ";" +
                variant_define + ";" +
                target_define + ";";

            // Removing line breaks lets values written across several lines in the item metadata
            // rejoin into a single list.
            defines = defines.Replace(Environment.NewLine, "");
            string[] defines_array = defines.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            defines = string.Empty;
            foreach (string define in defines_array)
            {
                string trimmed = define.Trim();
                if (string.IsNullOrEmpty(trimmed))
                {
                    continue;
                }
                defines += trimmed + ";";
            }


            // Strips the ';' that the loop leaves at the end.
            return defines.Trim(new[] { ';' }).Replace('=', ' ');
        }

        /// <summary>
        /// Upper-cases the name and turns spaces and '-' into '_' between double underscores; for
        /// example, " my-board " becomes "__MY_BOARD__".
        /// </summary>
        private static string transform_to_define(string symbol)
        {
            return "__" + symbol.Trim().ToUpper().Replace(' ', '_').Replace('-', '_') + "__";
        }
        private List<string> parse_elements_to_list(string choice)
        {
            List<string> to_return = new List<string>();
            if (String.IsNullOrEmpty(choice))
                return to_return;
            to_return.AddRange(choice.Replace(Environment.NewLine, " ").Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries));

            return to_return;
        }

        private bool user_provided_unknown_platform(List<string> choice_list)
        {
            foreach (string platform_choice in choice_list)
            {
                bool is_found = false;
                foreach (ITaskItem platform_item in Platforms)
                    if (platform_choice.ToLower() == platform_item.GetMetadata("Identity").ToLower())
                    {
                        is_found = true;
                        break;
                    }
                if (!is_found)
                {
                    error("Unknown platform provided: '" + platform_choice + "'");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The target and variant switches fall back to their define names, but the platform switch
        /// has no fallback. For example, target app with no Switch, platform Switch "X86SW" and
        /// variant Switch "DBG" gives "__APP__;X86SW;DBG;". A non-empty result always ends in ';'.
        /// </summary>
        string figure_out_switch(ITaskItem target_config, ITaskItem variant_config, ITaskItem platform_config, string target_name, string variant_name)
        {

            string target_switch = target_config.GetMetadata("Switch");
            if (string.IsNullOrEmpty(target_switch))
                target_switch = transform_to_define(target_name);


            string variant_switch = variant_config.GetMetadata("Switch");
            if (string.IsNullOrEmpty(variant_switch))
                variant_switch = transform_to_define(variant_name);

            string platform_switch = platform_config.GetMetadata("Switch");

            string switch_full = (target_switch + ";" + platform_switch + ";" + variant_switch).Trim(new[] { ';' });
            if (!string.IsNullOrEmpty(switch_full))
                switch_full += ";";
            return switch_full;
        }
        private string figure_out_toolchain(ITaskItem platform_config, string meta_name, string cpu_name)
        {
            string to_return = platform_config.GetMetadata(meta_name).ToLower();
            if (!string.IsNullOrEmpty(to_return))
                return to_return;


            return ToolchainDiscoveryTask.FindToolchain(KnownToolChains, cpu_name);
        }


        /// <summary>
        /// Returns the first non-empty value in this order: platform build-specific key, platform
        /// global key, then (when variant_config is given) the variant build-specific and global
        /// keys. Failing those, it returns the default key of the first known toolchain whose
        /// Identity matches tool_chain, ignoring case, even if that value is empty. With no match,
        /// it returns an empty string.
        /// </summary>
        private string figure_out_config_value(string tool_chain, ITaskItem platform_config, string default_args_marker = "DefaultLinkerArgs", string global_args_marker = "NativeLinkerArgs", string build_specific_marker = "ReleaseNativeLinkerArgs", ITaskItem variant_config = null)
        {
            string linker_args = platform_config.GetMetadata(build_specific_marker);
            if (!String.IsNullOrEmpty(linker_args))
                return linker_args;

            linker_args = platform_config.GetMetadata(global_args_marker);
            if (!String.IsNullOrEmpty(linker_args))
                return linker_args;

            if (variant_config != null)
            {
                linker_args = variant_config.GetMetadata(build_specific_marker);
                if (!String.IsNullOrEmpty(linker_args))
                    return linker_args;

                linker_args = variant_config.GetMetadata(global_args_marker);
                if (!String.IsNullOrEmpty(linker_args))
                    return linker_args;
            }

            // The first matching toolchain wins, so a duplicate Identity later in KnownToolChains
            // is ignored.
            foreach (ITaskItem tc_choice in KnownToolChains)
                if (tc_choice.GetMetadata("Identity").ToLower() == tool_chain.ToLower())
                return tc_choice.GetMetadata(default_args_marker);

            return string.Empty;
        }

        /// <summary>
        /// Returns the platform value for meta_name, otherwise the matching known toolchain's
        /// DefaultTimeoutPeriod, otherwise an empty string.
        /// </summary>
        private string figure_out_toolchain_timeout_period(string tool_chain, string meta_name, ITaskItem platform_config)
        {
            string returned_value = platform_config.GetMetadata(meta_name);
            if (!String.IsNullOrEmpty(returned_value))
                return returned_value;

            foreach (ITaskItem tc_choice in KnownToolChains)
            {
                if (tc_choice.GetMetadata("Identity").ToLower() == tool_chain.ToLower())
                    return tc_choice.GetMetadata("DefaultTimeoutPeriod");
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns null when the platform has no ToolChainPath and none of the matching toolchain's
        /// KnownPaths is an existing directory; create_target_item treats null as an error. Paths
        /// are checked in listed order against the file system at parse time.
        /// </summary>
        private string figure_out_toolchain_path(ITaskItem platform_config, string tool_chain, string platform_name)
        {
            string toolchain_path = platform_config.GetMetadata("ToolChainPath");
            tool_chain = tool_chain.ToLower();
            if (!String.IsNullOrEmpty(toolchain_path))
                return toolchain_path;

            foreach (ITaskItem toolchain_item in KnownToolChains)
            {

                if (toolchain_item.GetMetadata("Identity").ToLower() != tool_chain)
                {
                    continue;
                }

                // KnownPaths is a ';'-separated list, which may span several lines.
                string[] possible_paths = toolchain_item.GetMetadata("KnownPaths").Replace(Environment.NewLine, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string from_possible_paths in possible_paths)
                    if (System.IO.Directory.Exists(from_possible_paths))
                        return from_possible_paths;
            }



            return null;
        }

        /// <summary>
        /// Precedence is variant over platform, then default_value; a value counts as set only when
        /// it is non-empty.
        /// </summary>
        private string get_assertive_metadata_value(ITaskItem platform_config, ITaskItem variant_config, string metadata, string default_value)
        {
            string returned_value = variant_config.GetMetadata(metadata);
            if (!String.IsNullOrEmpty(returned_value))
                return returned_value;

            returned_value = platform_config.GetMetadata(metadata);
            if (!String.IsNullOrEmpty(returned_value))
                return returned_value;

            return default_value;
        }


        /// <summary>
        /// Concatenates target, platform and variant values in that order, then replaces
        /// PlatformNameToken anywhere in the joined text. For example, with token T, "a", "lib/T"
        /// and "b" for platform x86 give "a;lib/x86;b".
        /// </summary>
        private string get_combined_metadata_value(ITaskItem target_config, ITaskItem variant_config, ITaskItem platform_config, string platform_name, string metadata)
        {
            string target_value = target_config.GetMetadata(metadata);
            if (String.IsNullOrEmpty(target_value))
                target_value = string.Empty;


            string platform_value = platform_config.GetMetadata(metadata);
            if (String.IsNullOrEmpty(platform_value))
                platform_value = string.Empty;


            string variant_value = variant_config.GetMetadata(metadata);
            if (String.IsNullOrEmpty(variant_value))
                variant_value = string.Empty;

            // Trimming removes the separators left by empty ends; for example, with only the
            // variant value "b", ";;b;" becomes "b". The ';' added here is removed again after the
            // token replacement.
            string returned_value = (target_value + ";" + platform_value + ";" + variant_value + ";").Trim(new[] { ';' }) + ";";
            returned_value = returned_value.Replace(PlatformNameToken, platform_name).Trim(new[] { ';' });
            return returned_value;
        }

        /// <summary>
        /// Compares Identity ignoring case; when identities repeat, the first match is returned.
        /// </summary>
        private static ITaskItem find_platform(IEnumerable<ITaskItem> platforms, string platform_name)
        {
            platform_name = platform_name.ToLower();
            foreach (ITaskItem platform_item in platforms)
                if (platform_item.GetMetadata("Identity").ToLower() == platform_name)
                    return platform_item;
            return null;
        }

        /// <summary>
        /// Compares Identity ignoring case; when identities repeat, the first match is returned.
        /// </summary>
        private static ITaskItem find_variant(IEnumerable<ITaskItem> variants, string variant_name)
        {
            variant_name = variant_name.ToLower();
            foreach (ITaskItem variant_item in variants)
                if (variant_item.GetMetadata("Identity").ToLower() == variant_name)
                    return variant_item;
            return null;
        }

    }
}
