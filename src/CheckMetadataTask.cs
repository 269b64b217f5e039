/*
 * An MSBuild task that finds the first item in Items whose Identity equals ItemToSearch, using a
 * case-sensitive comparison. It then reports through ContainsMetadata whether that item has a
 * non-empty value for the metadata named by MetadataToCheck.
 */
using System;
using Microsoft.Build.Framework;

namespace elteNo
{
    public class CheckMetadataTask : Microsoft.Build.Utilities.Task
    {
        [Required]
        public ITaskItem[] Items { get; set; }

        [Required]
        public string ItemToSearch { get; set; }

        [Required]
        public string MetadataToCheck { get; set; }

        [Output]
        public Boolean ContainsMetadata { get; private set; }

        public override bool Execute()
        {
            foreach (ITaskItem item in Items)
            {
                if (item.GetMetadata("Identity") == ItemToSearch)
                {
                    ContainsMetadata = !String.IsNullOrEmpty(item.GetMetadata(MetadataToCheck));
                    // Only the first matching item is examined. If no item matches,
                    // ContainsMetadata keeps its default of false, and the task reports success
                    // either way.
                    break;
                }
            }

            return true;
        }
    }
}
