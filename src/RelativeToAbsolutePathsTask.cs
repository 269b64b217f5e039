/*
 * An MSBuild task that passes PathsToCheck and Root to RelativeToAbsolutePathConverter. It exposes
 * the returned string as ConvertedPaths and the enumerated paths as the ConvertedPathsItem array.
 * Any exception is logged as an error and fails the task.
 */
using System;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using HalwayiCore.Utils;
using System.Linq;

namespace elteNo
{
    public class RelativeToAbsolutePathsTask : Microsoft.Build.Utilities.Task
    {
        public String PathsToCheck { get; set; }


        [Required]
        public String Root { get; set; }

        [Output]
        public String ConvertedPaths { get; private set; }

        [Output]
        public String[] ConvertedPathsItem {get;private set;}

        public override bool Execute()
        {
            try
            {
                System.Collections.Generic.IEnumerable<string> outputPathsItem;

                ConvertedPaths = RelativeToAbsolutePathConverter.Convert(PathsToCheck, Root, out outputPathsItem);
                // ToArray enumerates the sequence inside the try, so an error raised while
                // enumerating is also caught and logged.
                ConvertedPathsItem = outputPathsItem.ToArray();
            }
            catch(Exception e)
            {
                Log.LogErrorFromException(e);
                return false;
            }

            return true;
        }
    }
}
