/*
 * Holds a target's name, variant and platform, and formats them for display. TargetFilterer
 * selects MSBuild target items whose Identity matches a user choice, ignoring case, or returns
 * every item when no choice is given.
 */
using System;
using Microsoft.Build.Framework;

namespace elteNo.Utils
{
    internal class TargetInformation 
    {
        public string Name     { get; set; }
        public string Variant  { get; set; }
        public string Platform { get; set; }

        public string VPConfiguration { 
            get 
            {
                // Both parts must be non-empty. "Debug" and "ARM" give "Debug+ARM"; otherwise the
                // result is null.
                if(!String.IsNullOrEmpty(Variant) && !String.IsNullOrEmpty(Platform))
                    return Variant + "+" + Platform;
                else
                    return null;
            }
        }

        public TargetInformation() 
        {
        }

        public TargetInformation(string name, string variant, string platform) 
        {
            Name = name; Variant = variant; Platform = platform;
        }

        public override string ToString() 
        {
            // When VPConfiguration is null, this renders as "Name ()".
            return Name + " (" + VPConfiguration + ")";
        }
    }

    /// <summary>
    /// This Static class is used to filter out a list of Targets based on a given
    /// argument.
    /// </summary>
    public static class TargetFilterer 
    {
        public static System.Collections.Generic.List<ITaskItem> ApplyFilter(ITaskItem[] targets, string user_target_choice) 
        {
            System.Collections.Generic.List<ITaskItem> selectedTargets = new System.Collections.Generic.List<ITaskItem>();

            // Did we get a user choice of targets? Look for that target, add it to "SelectedTargets" if we found it.
            if(user_target_choice != null) {
                // Let's filter out what needs to be compiled...
                user_target_choice = user_target_choice.ToLower();
                // Every item whose Identity matches is added, in input order, so repeated
                // identities all appear.
                foreach(ITaskItem targetItem in targets)
                    if(targetItem.GetMetadata("Identity").ToLower() == user_target_choice)
                        selectedTargets.Add(targetItem);
            } else
            // If the user choice was a bit vague, we select all that we have.
                selectedTargets.AddRange(targets);

            return selectedTargets;
        }
    }
}
