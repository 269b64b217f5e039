/*
 * Expands MSBuild variant items into one item per variant and platform pair, each carrying its
 * fully resolved build settings as metadata. DoClubbing validates names, splits each variant's
 * Platforms list and calls create_variant_item for every pair. create_variant_item looks up the
 * platform item, then resolves CPUs, toolchains, compiler and linker arguments, timeouts, folder
 * lists and defines through the helper methods. Lookups generally try platform metadata first,
 * then variant metadata, then the matching KnownToolChains entry or a constructor default. Errors
 * go through LogError, which throws TaskErrorException, so one failure aborts the whole clubbing
 * run.
 */
using System;
using System.Collections.Generic;

using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

using elteNo.Utils;

namespace elteNo.Utils
{
    public class VariantPlatformClubber
    {
        /// <summary>
        /// Each variant's identity is its name, and its Platforms metadata lists the platform names
        /// it builds for, separated by spaces, semicolons or newlines.
        /// </summary>
        public ITaskItem[]	Variants { get; set; }
        public ITaskItem[]	Platforms { get; set; }
        /// <summary>
        /// get_combined_metadata_value replaces this substring with the current platform name in
        /// folder lists and defines, so one definition can name per-platform paths.
        /// </summary>
        public string		PlatformNameToken { get; set; }
        /// <summary>
        /// Toolchains are matched to their items by identity, ignoring case. Their
        /// DefaultCompilerArgs, DefaultLinkerArgs, DefaultTimeoutPeriod and KnownPaths metadata are
        /// the last fallback for each setting, and FindToolchain chooses among them by CPU.
        /// </summary>
        public ITaskItem[]	KnownToolChains { get; set; }
        public string		DefaultGhostTimeoutPeriod { get; set; }
        public string		DefaultSimulatorTimeoutPeriod { get; set; }
        /// <summary>
        /// When empty, no Ghost toolchain or Ghost argument metadata is added to any item.
        /// </summary>
        public string		GhostToolchain { get; set; }

        public VariantPlatformClubber( ITaskItem[] variants, ITaskItem[] platforms, ITaskItem[] known_tool_chains, string platform_name_token, string default_ghost_timeout_period, string default_simulator_timeout_period, string ghost_toolchain )
        {
            Variants = variants ;
            Platforms = platforms ;
            KnownToolChains = known_tool_chains ;
            PlatformNameToken = platform_name_token ;
            DefaultGhostTimeoutPeriod = default_ghost_timeout_period ;
            DefaultSimulatorTimeoutPeriod = default_simulator_timeout_period ;

            GhostToolchain = ghost_toolchain ;
        }
        
        #region Implementation

        /// <summary>
        /// Output order follows Variants, then each variant's Platforms list: variant Debug with
        /// Platforms "a;b" yields items "Debug+a" and "Debug+b". If any pair yields null, the whole
        /// result is null rather than a partial list.
        /// </summary>
        public List<TaskItem> DoClubbing()
        {
            List<TaskItem> variants = new List<TaskItem>() ;

            foreach( ITaskItem variant in Variants )
            {
                string variant_name = variant.GetMetadata( "Identity" ) ;
                List<string> variant_platforms = parse_elements_to_list( variant.GetMetadata( "Platforms" ) ) ;

                // Platform names are rechecked for every variant, so a rejected platform name
                // throws even if no variant uses that platform.
                if( Platforms != null )
                {
                    foreach( ITaskItem p in Platforms )
                        if( p.GetMetadata( "Identity" ).IndexOfAny( new char[] {' ', ';'} ) >= 0 )
                            throw new Exception( "Platform '" + p.GetMetadata( "Identity") + "': Platform name cannot contain following characters: [';', ' '].") ;
                }

                if( variant_name.IndexOfAny( new char[] {' ', ';'} ) >= 0 )
                    throw new Exception( "Variant '" + variant_name + "': Variant name cannot contain following characters: [';', ' '].") ;

                // A variant that lists platforms while none are defined throws. When platforms do
                // exist, every variant must list at least one.
                if( !string.IsNullOrEmpty( variant.GetMetadata( "Platforms" ) ) && ( Platforms == null || Platforms.Length == 0 ) )
                    throw new Exception( "Variant '" + variant_name + "' defines Platforms yet not platforms are defined." ) ;                
                
                if( variant_platforms.Count == 0 && Platforms != null && Platforms.Length > 0 )
                    throw new Exception( "Variant '" + variant_name + "' has no Platforms defined.") ;

                // With no platform list at all, the variant is paired with the placeholder
                // "_unknown_", and find_platform builds a platform item for it from variant
                // metadata.
                if( variant_platforms.Count == 0 )
                    variant_platforms.Add( "_unknown_" ) ;

                foreach( string platform_name in variant_platforms )
                {
                    TaskItem variant_item = create_variant_item( variant_name, variant, platform_name ) ;

                    if( variant_item == null )
                        return null ;

                    variants.Add( variant_item ) ;
                }
            }

            return variants ;
        }
        
        #endregion
        #region Helpers
        
        /// <summary>
        /// The steps run in a fixed order because later ones need earlier results: the CPUs feed
        /// toolchain discovery, and the resolved toolchain names key the argument, timeout and path
        /// lookups.
        /// </summary>
        private TaskItem create_variant_item( string variant_name, ITaskItem variant_config, string platform_name )
        {
            // CloneCustomMetadata carries all of the variant's own metadata onto the new item. The
            // SetMetadata calls below overwrite any key of the same name, such as Switch or
            // TestDefines.
            TaskItem variant_item = new TaskItem( variant_name + "+" + platform_name, variant_config.CloneCustomMetadata() ) ;

            ITaskItem platform_config = find_platform( platform_name, variant_config ) ;
            if( platform_config == null )
            {
                LogError( "Platform '" + platform_name + "' is undefined." ) ;

                return null ;
            }

            variant_item.SetMetadata( "Variant", variant_name ) ;
            // The platform switch comes first and the variant switch second, always ending with a
            // semicolon.
            variant_item.SetMetadata( "Switch", figure_out_switch( variant_config, platform_config, variant_name ) ) ;

            string test_cpu, release_cpu ;
            if( !figure_out_cpus( platform_name, platform_config, out test_cpu, out release_cpu ) )
                return null;

            variant_item.SetMetadata( "TestCPU", test_cpu ) ;
            variant_item.SetMetadata( "ReleaseCPU", release_cpu ) ;
            variant_item.SetMetadata( "CPUMake", platform_config.GetMetadata( "CPUMake" ) ) ;

            variant_item.SetMetadata( "Platform", platform_name ) ;

	    	// Both values are assigned by figure_out_toolchains before any use below.
	    	string release_tool_chain, test_tool_chain;

			string ghost_tool_chain = this.GhostToolchain ;
			{
				if( !figure_out_toolchains( platform_name, platform_config,
									    out release_tool_chain, out test_tool_chain,
									    release_cpu, test_cpu ) )
				return null ;	
			
				// The Ghost lookups pass variant_config, so unlike the native arguments they fall
				// back to variant metadata after platform metadata. Release and test share the
				// DefaultCompilerArgs and GhostCompilerArgs fallbacks and differ only in the
				// build-specific key.
				if( !string.IsNullOrEmpty( ghost_tool_chain ) )
				{
					variant_item.SetMetadata( "GhostToolchain", ghost_tool_chain ) ;

					string ghost_compiler_args = figure_out_config_value( ghost_tool_chain, platform_config, "DefaultCompilerArgs", "GhostCompilerArgs", "ReleaseGhostCompilerArgs", variant_config ) ;
					string ghost_linker_args = figure_out_config_value( ghost_tool_chain, platform_config, "DefaultLinkerArgs", "GhostLinkerArgs", "ReleaseGhostLinkerArgs", variant_config ) ;

					variant_item.SetMetadata( "ReleaseGhostCompilerArgs", ghost_compiler_args ) ;
					variant_item.SetMetadata( "ReleaseGhostLinkerArgs", ghost_linker_args ) ;

					ghost_compiler_args = figure_out_config_value( ghost_tool_chain, platform_config, "DefaultCompilerArgs", "GhostCompilerArgs", "TestGhostCompilerArgs", variant_config ) ;
					ghost_linker_args = figure_out_config_value( ghost_tool_chain, platform_config, "DefaultLinkerArgs", "GhostLinkerArgs", "TestGhostLinkerArgs", variant_config ) ;

					variant_item.SetMetadata( "TestGhostCompilerArgs", ghost_compiler_args ) ;
					variant_item.SetMetadata( "TestGhostLinkerArgs", ghost_linker_args ) ;
				}
			}
			variant_item.SetMetadata( "ReleaseToolChain", release_tool_chain ) ;	
            variant_item.SetMetadata( "ReleaseToolChainTimeoutPeriod", figure_out_toolchain_timeout_period( release_tool_chain, "ReleaseToolChainTimeoutPeriod", platform_config ) ) ;
            // Native arguments are resolved without variant_config, so only the platform item and
            // the release toolchain's KnownToolChains entry are consulted. For example, a platform
            // ReleaseNativeCompilerArgs beats NativeCompilerArgs, which beats the toolchain's
            // DefaultCompilerArgs.
            variant_item.SetMetadata( "ReleaseNativeCompilerArgs", figure_out_config_value( release_tool_chain, platform_config, "DefaultCompilerArgs", "NativeCompilerArgs", "ReleaseNativeCompilerArgs" ) ) ;			
            variant_item.SetMetadata( "ReleaseNativeLinkerArgs", figure_out_config_value( release_tool_chain, platform_config, "DefaultLinkerArgs", "NativeLinkerArgs", "ReleaseNativeLinkerArgs" ) ) ;

			// A platform ToolChainPath is returned for both the release and the test toolchain,
			// even when the two resolve to different toolchains.
			string tool_chain_path = figure_out_toolchain_path( platform_config, release_tool_chain, platform_name ) ;
            if( string.IsNullOrEmpty( tool_chain_path ) )
            {
                LogError( "Platform '" + platform_name + "': Could not automatically find path for '" + release_tool_chain + "' Toolchain.") ;
                return null ;
            }
            variant_item.SetMetadata( "ReleaseToolChainPath", tool_chain_path ) ;

            variant_item.SetMetadata( "TestToolChain", test_tool_chain ) ;
            // The test toolchain is resolved exactly like the release one, but with the Test keys
            // and the test toolchain's KnownToolChains entry.
            variant_item.SetMetadata( "TestToolChainTimeoutPeriod", figure_out_toolchain_timeout_period( test_tool_chain, "TestToolChainTimeoutPeriod", platform_config ) ) ;
            variant_item.SetMetadata( "TestNativeCompilerArgs", figure_out_config_value( test_tool_chain, platform_config, "DefaultCompilerArgs", "NativeCompilerArgs", "TestNativeCompilerArgs" ) ) ;
            variant_item.SetMetadata( "TestNativeLinkerArgs", figure_out_config_value( test_tool_chain, platform_config, "DefaultLinkerArgs", "NativeLinkerArgs", "TestNativeLinkerArgs" ) ) ;

            tool_chain_path = figure_out_toolchain_path( platform_config, test_tool_chain, platform_name ) ;
            if( string.IsNullOrEmpty( tool_chain_path ) )
            {
                LogError( "Platform '" + platform_name + "': Could not automatically find path for '" + test_tool_chain + "' Toolchain." ) ;
                return null ;
            }
            variant_item.SetMetadata("TestToolChainPath", tool_chain_path);
						
			// The platform value wins over the variant value, which wins over the constructor
			// default.
			variant_item.SetMetadata( "GhostTimeoutPeriod", get_assertive_metadata_value( platform_config, variant_config, "GhostTimeoutPeriod",     DefaultGhostTimeoutPeriod ) ) ;
			variant_item.SetMetadata( "SimulatorTimeoutPeriod", get_assertive_metadata_value( platform_config, variant_config, "SimulatorTimeoutPeriod", DefaultSimulatorTimeoutPeriod ) ) ;

            // Each list holds the platform entries followed by the variant entries, joined with
            // semicolons, with the platform-name token replaced by the platform name.
            variant_item.SetMetadata( "TestFolders",			get_combined_metadata_value( platform_name, platform_config, variant_config, "TestFolders" ) ) ;
            variant_item.SetMetadata( "NativeSupportFolders",	get_combined_metadata_value( platform_name, platform_config, variant_config, "NativeSupportFolders" ) ) ;
            variant_item.SetMetadata( "GhostSupportFolders",	get_combined_metadata_value( platform_name, platform_config, variant_config, "GhostSupportFolders" ) ) ;
            variant_item.SetMetadata( "SupportFolders",			get_combined_metadata_value( platform_name, platform_config, variant_config, "SupportFolders" ) ) ;            
            variant_item.SetMetadata( "NativeSourceFolders",	get_combined_metadata_value( platform_name, platform_config, variant_config, "NativeSourceFolders" ) ) ;
            variant_item.SetMetadata( "GhostSourceFolders",		get_combined_metadata_value( platform_name, platform_config, variant_config, "GhostSourceFolders" ) ) ;
            variant_item.SetMetadata( "SourceFolders",			get_combined_metadata_value( platform_name, platform_config, variant_config, "SourceFolders" ) ) ;
            variant_item.SetMetadata( "IncludeFolders",			get_combined_metadata_value( platform_name, platform_config, variant_config, "IncludeFolders" ) ) ;
            variant_item.SetMetadata( "Recipes",				get_combined_metadata_value( platform_name, platform_config, variant_config, "Recipes" ) ) ;
            variant_item.SetMetadata( "ToolScripts",			get_combined_metadata_value( platform_name, platform_config, variant_config, "ToolScripts" ) ) ;
            
            // Defines are the shared Defines list plus the build-specific list. Each
            // generate_defines call appends the platform define, so for platform "board" with
            // Defines "A" and no TestDefines the result is "A;__BOARD__;__BOARD__".
            string test_defines = generate_defines( variant_config, platform_name, platform_config, "Defines" ) ;
            test_defines = test_defines + ";" + generate_defines( variant_config, platform_name, platform_config, "TestDefines" ) ;
            variant_item.SetMetadata( "TestDefines", test_defines ) ;

            string release_defines = generate_defines( variant_config, platform_name, platform_config, "Defines" ) ;
            release_defines = release_defines + ";" + generate_defines( variant_config, platform_name, platform_config, "ReleaseDefines" ) ;
            variant_item.SetMetadata( "ReleaseDefines", release_defines ) ;

            return variant_item ;
        }

        /// <summary>
        /// Explicit names win. A single ToolChain fills both roles, and a lone ReleaseToolChain or
        /// TestToolChain is copied to the other. Only when a role is still empty is FindToolchain
        /// asked, once per CPU, so release and test can get different toolchains when their CPUs
        /// differ.
        /// </summary>
        private bool figure_out_toolchains( string platform_name, ITaskItem platform_config, out string release_tool_chain, out string test_tool_chain, string release_cpu, string test_cpu )
        {
            string		single_tool_chain = platform_config.GetMetadata( "ToolChain" ) ;
            release_tool_chain = platform_config.GetMetadata( "ReleaseToolChain" ) ;
            test_tool_chain = platform_config.GetMetadata( "TestToolChain" ) ;

            // ToolChain excludes both specific keys, but defining ReleaseToolChain and
            // TestToolChain together is allowed.
            if( (  !string.IsNullOrEmpty( single_tool_chain) && !string.IsNullOrEmpty( release_tool_chain) ) ||
                ( (!string.IsNullOrEmpty( single_tool_chain) && !string.IsNullOrEmpty( test_tool_chain)) ) )
            {
                LogError( "'" + platform_name + "' platform cannot define ToolChain and ReleaseToolChain or ToolChain and TestToolChain simultaneously.") ;
                return false ;
            }

            
            if( !string.IsNullOrEmpty( single_tool_chain ) )
            {
                if( string.IsNullOrEmpty( release_tool_chain) )
                    release_tool_chain = single_tool_chain ;
                if( string.IsNullOrEmpty( test_tool_chain) )
                    test_tool_chain = single_tool_chain ;
            }
            else
            {
                if( string.IsNullOrEmpty( release_tool_chain ) )
                    release_tool_chain = test_tool_chain ;
                else if( string.IsNullOrEmpty( test_tool_chain ) )
                    test_tool_chain = release_tool_chain ;
            }


            // Test is resolved before release, so when both fail, the reported error names the
            // test CPU.
            if( string.IsNullOrEmpty( test_tool_chain ) )
                test_tool_chain = ToolchainDiscoveryTask.FindToolchain( KnownToolChains, test_cpu ) ;
            if( string.IsNullOrEmpty( release_tool_chain ) )
                release_tool_chain = ToolchainDiscoveryTask.FindToolchain( KnownToolChains, release_cpu ) ;

            if( string.IsNullOrEmpty(test_tool_chain)) 
            {
                LogError( "Platform '" + platform_name + "': Could not automatically determine TestToolchain for '" + test_cpu + "'.") ;
                return false ;
            }
            if( string.IsNullOrEmpty(release_tool_chain))
            {
                LogError( "Platform '" + platform_name + "': Could not automatically determine ReleaseToolchain for '" + release_cpu + "'." );
                return false ;
            }

            return true ;
        }

        private string figure_out_compiler_args(ITaskItem platform_config, string compiler_marker )
        {
            return figure_out_args(platform_config, compiler_marker, "NativeCompilerArgs") ;			
        }

        private string figure_out_linker_args(ITaskItem platform_config, string linker_marker)
        {
            return figure_out_args(platform_config, linker_marker, "NativeLinkerArgs");
        }

		private string figure_out_args(ITaskItem platform_config, string marker, string default_marker)
		{
			string ret_val = platform_config.GetMetadata( marker ) ;
			if( string.IsNullOrEmpty( ret_val) )
				ret_val = platform_config.GetMetadata( default_marker )  ;

			return ret_val ;
		}
        /// <summary>
        /// CPU (trimmed) sets both outputs and excludes TestCPU and ReleaseCPU. Without it, a lone
        /// specific CPU is copied to the other: TestCPU "x" alone gives both "x", while CPU "y"
        /// together with ReleaseCPU is an error.
        /// </summary>
        private bool figure_out_cpus( string platform_name, ITaskItem platform_config, out string test_cpu, out string release_cpu)
        {
            string single_cpu = platform_config.GetMetadata( "CPU" ).Trim();
            test_cpu = platform_config.GetMetadata( "TestCPU" );
            release_cpu = platform_config.GetMetadata( "ReleaseCPU" );

            if( (  !string.IsNullOrEmpty( single_cpu) && !string.IsNullOrEmpty( release_cpu) ) ||
                ( (!string.IsNullOrEmpty( single_cpu) && !string.IsNullOrEmpty( test_cpu)) ) )
            {
                LogError( "'" + platform_name + "' platform cannot define CPU and ReleaseCPU or CPU and TestCPU simultaneously.") ;
                return false ;
            }

            if( string.IsNullOrEmpty( single_cpu ) )
            {
                if( string.IsNullOrEmpty( release_cpu) )
                    release_cpu = test_cpu ;
                else if( string.IsNullOrEmpty( test_cpu) )
                    test_cpu = release_cpu ;
            }

            // Both CPUs can still be empty only if the platform gave no CPU key at all, which is
            // reported as an error.
            if( string.IsNullOrEmpty( single_cpu ) )
            {
                if( string.IsNullOrEmpty( release_cpu) )
                {
                    LogError( "'" + platform_name + "' could not determine ReleaseCPU from what has been provided.") ;
                    return false ;
                }
                if( string.IsNullOrEmpty( test_cpu ) )
                {
                    LogError( "'" + platform_name + "' could not determine TestCPU from what has been provided.") ;
                    return false ;
                }
            }
            else 
            {
                test_cpu = single_cpu;
                release_cpu = single_cpu ;
            }

            return true;
        }

        /// <summary>
        /// The combined platform and variant list for the given key gets the platform define
        /// appended, then it is flattened and cleaned. Example: "X=1;" plus a newline and "Y" for
        /// platform "board" becomes "X 1;Y;__BOARD__".
        /// </summary>
        private string generate_defines( ITaskItem variant_config, string platform_name, ITaskItem platform_config, string metadata_value )
        {
            string platform_define = transform_to_define( platform_name );
            string value = get_combined_metadata_value( platform_name, platform_config, variant_config, metadata_value );

            value = value + ";" + platform_define + ";";

            // Newlines are removed before splitting so multi-line metadata joins into one list.
            // Entries are then trimmed, and blank ones are dropped.
            value = value.Replace( Environment.NewLine, "" );
            string[] defines = value.Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries );
            value = String.Empty;

            foreach( string define in defines )
            {
                string norm_define = define.Trim();
                if( string.IsNullOrEmpty( norm_define ) )
                {
                    continue;
                }
                value = value + norm_define + ";";
            }

            // Trailing separators are stripped and every '=' becomes a space, turning "X=1" into
            // "X 1".
            return value.Trim( new char[] { ';' } ).Replace( '=', ' ' );
        }

        /// <summary>
        /// Example: " my-board x " becomes "__MY_BOARD_X__".
        /// </summary>
        private static string transform_to_define( string symbol )
        {
            return "__" + symbol.Trim().ToUpper().Replace( ' ', '_' ).Replace( '-', '_' ) + "__";
        }

        /// <summary>
        /// Newlines become spaces, then the text is split on spaces and semicolons with empty
        /// entries dropped, so "a; b" followed by a newline and "c" gives [a, b, c]. Null or empty
        /// input gives an empty list.
        /// </summary>
        private List<string> parse_elements_to_list( string choice )
        {
            List<string> platform_list = new List<string>();
            if( string.IsNullOrEmpty( choice ) )
                return platform_list;

            platform_list.AddRange( choice.Replace( Environment.NewLine, " ").Split( new char[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries ) );
            return platform_list;
        }

        private bool user_provided_unknown_platform( List<string> choice_list )
        {
            foreach( string choice in choice_list )
            {
                bool found = false ;
                foreach( ITaskItem platform in Platforms )
                {
                    if( choice.ToLower() == platform.GetMetadata( "Identity" ).ToLower() )
                    {
                        found = true ;
                        break ;
                    }
                }

                if( !found )
                {
                    LogError( "Unknown platform provided: '" + choice + "'" );
                    return true ;
                }
            }

            return false ;
        }

        /// <summary>
        /// Without a variant Switch, the variant name is turned into a define. Example: platform
        /// Switch "FOO" and variant Debug give "FOO;__DEBUG__;". With no platform Switch the
        /// leading separator is trimmed, giving "__DEBUG__;".
        /// </summary>
        private string figure_out_switch( ITaskItem variant_config, ITaskItem platform_config, string variant_name )
        {
            string swtch = variant_config.GetMetadata( "Switch" );
            if( string.IsNullOrEmpty( swtch ) )
                swtch = transform_to_define( variant_name ) ;

            string platform_swtich = platform_config.GetMetadata( "Switch" );

            swtch = platform_swtich + ";" + swtch ;
            swtch = swtch.Trim( new char[] { ';' } ) + ";";

            return swtch ;
        }

        private string figure_out_toolchain(ITaskItem platform_config, string meta_name, string cpu_name )
        {
            string platform_tool_chain = platform_config.GetMetadata( meta_name ).ToLower() ;
            if( !string.IsNullOrEmpty( platform_tool_chain ) )
                return platform_tool_chain ;

            return ToolchainDiscoveryTask.FindToolchain( KnownToolChains, cpu_name ) ;
        }

		/// <summary>
		/// The lookup order is: the platform's build-specific key, the platform's global key, then
		/// the same two keys on the variant (only when it is given), and finally the default key of
		/// the first KnownToolChains item whose identity matches tool_chain, ignoring case. That
		/// match is returned even if its metadata is empty, and no match gives an empty string.
		/// </summary>
		private string figure_out_config_value(string tool_chain, ITaskItem platform_config, string default_args_marker = "DefaultLinkerArgs", string global_args_marker = "NativeLinkerArgs", string build_specific_marker = "ReleaseNativeLinkerArgs", ITaskItem variant_config = null )
        {
			string ret_val = platform_config.GetMetadata(build_specific_marker);
			if (!string.IsNullOrEmpty(ret_val)) return ret_val;

			ret_val = platform_config.GetMetadata(global_args_marker);
			if (!string.IsNullOrEmpty(ret_val)) return ret_val;

			if (variant_config != null)
			{
				ret_val = variant_config.GetMetadata(build_specific_marker);
				if (!string.IsNullOrEmpty(ret_val)) return ret_val;

				ret_val = variant_config.GetMetadata(global_args_marker);
				if (!string.IsNullOrEmpty(ret_val)) return ret_val;
			}

            foreach( ITaskItem tool_chain_config in KnownToolChains )
                if( tool_chain_config.GetMetadata( "Identity" ).ToLower() == tool_chain.ToLower())
                    return tool_chain_config.GetMetadata(default_args_marker ) ;

            return string.Empty ;
        }

        /// <summary>
        /// The platform's meta_name value wins. Otherwise the matching toolchain's
        /// DefaultTimeoutPeriod is used, or an empty string when no toolchain matches.
        /// </summary>
        private string figure_out_toolchain_timeout_period(string tool_chain, string meta_name, ITaskItem platform_config )
        {
            string ret_val = platform_config.GetMetadata( meta_name ) ;
            if( !string.IsNullOrEmpty( ret_val) )
                return ret_val ;

            foreach( ITaskItem tool_chain_config in KnownToolChains)
                if( tool_chain_config.GetMetadata( "Identity" ).ToLower() == tool_chain.ToLower() )
                    return tool_chain_config.GetMetadata( "DefaultTimeoutPeriod") ;

            return string.Empty ;
        }

		/// <summary>
		/// A platform ToolChainPath is returned as given. Otherwise the KnownPaths of the matching
		/// toolchain are tried in order, and the first directory that exists on this machine at
		/// call time wins. Null means nothing was found, which create_variant_item reports.
		/// </summary>
		private string figure_out_toolchain_path( ITaskItem platform_config, string tool_chain, string platform_name )
        {
            string platform_tool_chain_path = platform_config.GetMetadata( "ToolChainPath" ) ;

            tool_chain = tool_chain.ToLower();

            if( !string.IsNullOrEmpty( platform_tool_chain_path ) )
                return platform_tool_chain_path ;

            foreach( ITaskItem tool_chain_config in KnownToolChains)
            {
                if( tool_chain_config.GetMetadata( "Identity").ToLower() != tool_chain)
                    continue ;

                string[] paths = tool_chain_config.GetMetadata( "KnownPaths").Replace(Environment.NewLine, "").Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries );
                foreach( string path in paths )
                    if( System.IO.Directory.Exists( path ) )
                        return path ;                
            }

            return null ;
        }

        /// <summary>
        /// Unlike get_combined_metadata_value, this returns one value and does not merge: platform,
        /// then variant, then default_value.
        /// </summary>
        private string get_assertive_metadata_value( ITaskItem platform_config, ITaskItem variant_config, string metadata, string default_value )
        {
            string value = platform_config.GetMetadata( metadata );
            if( !string.IsNullOrEmpty( value ) )
            {
                return value;
            }

            value = variant_config.GetMetadata( metadata );
            if( !string.IsNullOrEmpty( value ) )
            {
                return value;
            }

            return default_value;
        }

        /// <summary>
        /// Example: platform "a;b" and variant empty give "a;b;;", which is trimmed to "a;b" and
        /// given back a ";". After token substitution the final trim returns "a;b", with no
        /// trailing separator.
        /// </summary>
        private string get_combined_metadata_value( string platform_name, ITaskItem platform_config, ITaskItem variant_config, string metadata )
        {
            string platform_val = platform_config.GetMetadata( metadata );
            if( string.IsNullOrEmpty( platform_val ) )
                platform_val = string.Empty ;

            string variant_val = variant_config.GetMetadata( metadata );
            if( string.IsNullOrEmpty( variant_val ) )
                variant_val = string.Empty ;

            string value = platform_val + ";" + variant_val + ";" ;
            value = value.Trim( new char[] { ';' } ) + ";";
            value = value.Replace( PlatformNameToken, platform_name ).Trim(new char[]{';'});

            return value;
        }

		/// <summary>
		/// With no platforms defined, a "_unknown_" platform is built from the CPU and toolchain
		/// metadata of variant_config. Otherwise the platform is matched by name, ignoring case.
		/// </summary>
		private ITaskItem find_platform( string platform_name, ITaskItem variant_config )
        {
            if( Platforms == null || Platforms.Length == 0 )
            {
                TaskItem pl = new TaskItem( "_unknown_" ) ;     

                if( !string.IsNullOrEmpty( variant_config.GetMetadata( "Platforms") ) )
                    throw new Exception("") ;

                pl.SetMetadata( "CPU", variant_config.GetMetadata( "CPU" ) ) ;
                pl.SetMetadata( "ReleaseCPU", variant_config.GetMetadata( "ReleaseCPU" ) ) ;
                pl.SetMetadata( "TestCPU", variant_config.GetMetadata( "TestCPU" ) ) ;
                pl.SetMetadata( "ToolChain", variant_config.GetMetadata( "ToolChain" ) ) ;
                pl.SetMetadata( "ToolChainPath", variant_config.GetMetadata( "ToolChainPath" ) ) ;

                return pl ;
            }
            else
            {
                // Returns the first platform whose identity matches, ignoring case. A name with no
                // match falls through to null, which create_variant_item reports as undefined.
                foreach( ITaskItem platform_config in Platforms )
                    if( platform_config.GetMetadata( "Identity" ).ToLower() == platform_name.ToLower() )
                        return platform_config ;
            }

            return null ;
        }
            
        #endregion
		#region LogError
		
		/// <summary>
		/// Throws TaskErrorException with the message instead of logging, so no caller continues
		/// after an error and the message reaches the caller of DoClubbing.
		/// </summary>
		protected void LogError( string error_message ) {
			throw new TaskErrorException(error_message);
		}
		
		#endregion
    }
}
