/*
 * An MSBuild task that writes File as an MSBuild project with one Import element per entry in
 * Recipes, in the given order. Importing File therefore pulls in every recipe, and the file is
 * overwritten on each run.
 */
using System.IO;
using System.Collections.Generic;
using Microsoft.Build.Framework;

namespace elteNo
{
    public class RecipeFileListCreationTask
        : Microsoft.Build.Utilities.Task
    {
        #region Inputs

        [Required]
        public string File { get; set; }

        [Required]
        public string[] Recipes { get; set; }

        #endregion

        public override bool Execute()
        {
            List<string> content = new List<string>();
            content.Add("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            content.Add("<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");

            foreach (string Recipe in Recipes)
                content.Add("<Import Project=\"" + System.Security.SecurityElement.Escape(Recipe) + "\" />");

            content.Add("</Project>");
            System.IO.File.WriteAllLines(File, content.ToArray());

            return true;
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }
    }
}
