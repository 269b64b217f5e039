/*
 * FilterVariantPlatformTask checks every chosen platform against the Platforms items. It then
 * keeps the Variants items whose Variant and Platform metadata match the user's choices.
 * ClubVariantPlatformTask runs KeyValidator.Validate, hands all its inputs to
 * VariantPlatformClubber and outputs what DoClubbing returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using elteNo.Utils;
using HalwayiCore;

namespace elteNo
{
    public class FilterVariantPlatformTask : Task
    {
        [Required]
        public ITaskItem[] Variants { get; set; }
        
        [Required]
        public ITaskItem[] Platforms { get; set; }

        public string UserVariantChoice { get; set; }
        
        public string UserPlatformChoice { get; set; }

        [Output]
        public ITaskItem[] FilteredVariants { get; set; }

        public override bool Execute()
        {
            try
            {
                // Variant choices are not checked against any known list; an unknown variant only
                // leads to no match below.
                List<string> variant_choice_list = parse_elements_to_list( UserVariantChoice );
                List<string> platform_choice_list = parse_elements_to_list( UserPlatformChoice );

                // Validation comes before filtering, so a misspelled platform is reported by name
                // instead of through the generic no-match error.
                if( user_provided_unknown_platform( platform_choice_list ) )
                    return false;

                List<TaskItem> new_variants = new List<TaskItem>();

                foreach( ITaskItem var in Variants )
                {
                    string variant  = var.GetMetadata( "Variant" );
                    string platform = var.GetMetadata( "Platform" );

                    // An empty choice list matches everything, so when both choices are empty
                    // every variant item passes.
                    if( contains_choice( variant_choice_list, variant ) && contains_choice( platform_choice_list, platform ) )
                        new_variants.Add( new TaskItem( var ) );
                }

                // Reached when the choices filter out every item, or when Variants is empty.
                if( new_variants.Count == 0 )
                {
                    LogError( "No matching variant/platform configuration was found for selected_variant ('" + UserVariantChoice + "') and selected_platform ('" + UserPlatformChoice + "')." );
                    return false;
                }

                FilteredVariants = new_variants.ToArray();

                return true;
            }
            catch( Exception ex )
            {
                Log.LogErrorFromException( ex );
                return false;
            }
        }

        private List<string> parse_elements_to_list( string choice )
        {
             List<string> choice_list = new List<string>();

             // If no choice was provided, then the user didn't select any option on the command-line
             if( string.IsNullOrEmpty( choice ) )
                    return choice_list;
             
             // Spaces, semicolons and Environment.NewLine all separate entries: "debug;release"
             // followed by a line break and "x64" gives debug, release and x64.
             choice_list.AddRange( choice.Replace( Environment.NewLine, " " ).Split( new char[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries ) );

             return choice_list;
        }

        /// <summary>
        /// Returns true after logging one error for the first choice that equals no Platforms
        /// Identity, ignoring case; later unknown choices are not reported.
        /// </summary>
        private bool user_provided_unknown_platform( List<string> choice_list )
        {
            foreach( string option in choice_list )
            {
                bool has_matching_platform_item = false;

                foreach( ITaskItem plat in Platforms )
                {
                    if( option.ToLower() == plat.GetMetadata( "Identity" ).ToLower() )
                    {
                        has_matching_platform_item = true;
                        break;
                    }
                }

                if( ! has_matching_platform_item )
                {
                    LogError( "Unknown platform provided: '" + option + "'" );

                    return true;
                }
            }

            return false;
        }

        private bool contains_choice( List<string> choice_list, string entry )
        {
            // If the user chose an empty list of choice, then simply return true
            if( choice_list.Count == 0 )
                return true;

            foreach( string option in choice_list )
            {
                // The comparison ignores case, so "Debug" matches the choice "debug".
                if( entry.ToLower() == option.ToLower() )
                    return true;
            }

            return false;
        }

        protected void LogError( string error_message )
        {
            Log.LogError( error_message );
        }
    }



    public class ClubVariantPlatformTask : Task
    {
        [Required]
        public ITaskItem[] Variants { get; set; }

        public ITaskItem[] Platforms { get; set; }

        [Required]
        public string      PlatformNameToken { get; set; }

        [Required]
        public ITaskItem[] KnownToolChains       { get; set; }

        [Required]
        public string      DefaultGhostTimeoutPeriod { get; set; }

        [Required]
        public string      DefaultSimulatorTimeoutPeriod { get; set; }

        public string      GhostToolchain { get; set; }

        [Output]
        public ITaskItem[] VariantsClubbed { get; set; }

        public override bool Execute()
        {
            try
            {
                // KeyValidator.Validate runs before any clubbing, and an exception from it reaches
                // the outer catch and is logged through LogErrorFromException.
                KeyValidator.Validate();

                try
                {
                    // Platforms and GhostToolchain are not required and are passed on as given,
                    // possibly null.
                    VariantPlatformClubber vc = new VariantPlatformClubber( Variants, Platforms, KnownToolChains, PlatformNameToken, DefaultGhostTimeoutPeriod, DefaultSimulatorTimeoutPeriod, GhostToolchain );

                    List<TaskItem> new_variants = vc.DoClubbing();

                    // A null result fails the task without logging anything here.
                    if( new_variants == null )
                        return false;

                    VariantsClubbed = new_variants.ToArray();
                }
                catch( TaskErrorException ex )
                {
                    // A TaskErrorException is reported by its message only, while other exceptions
                    // from the clubber fall through to the outer catch.
                    LogError( ex.Message );
                    return false;
                }

                return true;
            }
            catch( Exception ex )
            {
                Log.LogErrorFromException( ex );

                return false;
            }
        }

        protected void LogError( string error_message )
        {
            Log.LogError( error_message );
        }
    }
}
