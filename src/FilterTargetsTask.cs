/*
 * Passes Targets and UserTargetChoice to TargetFilterer.ApplyFilter and outputs the result as
 * FilteredTargets.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using elteNo.Utils;

namespace elteNo
{
    public class FilterTargetsTask : Task
    {
        public ITaskItem[] Targets { get; set; }

        public string UserTargetChoice { get; set; }

        [Output]
        public ITaskItem[] FilteredTargets { get; set; }

        public override bool Execute()
        {
            try
            {
                FilteredTargets = TargetFilterer.ApplyFilter( Targets, UserTargetChoice ).ToArray();
            }
            catch( TaskErrorException ex )
            {
                // A TaskErrorException is logged with its message alone, while any other exception
                // goes through LogErrorFromException; both make the task return false.
                LogError( ex.Message );
                return false;
            }
            catch( Exception ex )
            {
                Log.LogErrorFromException( ex );
                return false;
            }
            
            return true;
        }

        protected void LogError( string error_message )
        {
            Log.LogError( error_message );
        }
    }
}
