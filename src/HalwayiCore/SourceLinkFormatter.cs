/*
 * Formats a list of source links as the lines of an MSBuild ItemGroup, one item each.
 */
using System.Collections.Generic;
using System.Security;

namespace HalwayiCore
{
    public static class SourceLinkFormatter
    {
        public static string[] FormatToMSBuildProperties(string[] links, string item_name)
        {
            List<string> lines = new List<string>();
            lines.Add("<ItemGroup>");
            foreach (string link in links)
                lines.Add("  <" + item_name + " Include=\"" + SecurityElement.Escape(link) + "\" />");
            lines.Add("</ItemGroup>");
            return lines.ToArray();
        }
    }
}
