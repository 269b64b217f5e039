/*
 * An MSBuild task that writes LinkFile as an MSBuild project file. Its body is the lines
 * SourceLinkFormatter produces from Links under the item name ItemName. File.WriteAllLines creates
 * or overwrites the file on each run.
 */
using System.IO;
using Microsoft.Build.Framework;
using HalwayiCore;
using System.Collections.Generic;

namespace elteNo
{
    public class LinkFileCreationTask:
        Microsoft.Build.Utilities.Task
    {
        [Required]
        public string LinkFile { get; set; }

        [Required]
        public string[] Links { get; set; }

        [Required]
        public string ItemName { get; set; }

        public override bool Execute()
        {
            string[] formattedLinks = SourceLinkFormatter.FormatToMSBuildProperties(this.Links, this.ItemName);
            List<string> content = new List<string>();
            content.Add("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            content.Add("<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");

            // The formatted lines go between the XML header and the closing Project tag exactly as
            // returned, with no escaping done here.
            content.AddRange(formattedLinks);

            content.Add("</Project>");

            File.WriteAllLines(this.LinkFile, content.ToArray());

            return true;
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }
    }
}
