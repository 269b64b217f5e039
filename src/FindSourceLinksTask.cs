/*
 * An MSBuild task that turns include items into the list of source files to link. The items are
 * converted with MetadataTransformer, and those flagged ignore or ignore_source are dropped. The
 * raw lines of the rest are joined into one text, which SourceLinkFinder resolves against
 * IncludePaths. The result is de-duplicated and exposed as FoundLinks.
 * ContainsCExceptionDependency is set when any link's file name is cexception.c, compared without
 * regard to case.
 */
using System;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using SystemWrapper.IO;

using elteNo.Utils;
using HalwayiCore;
using HalwayiCore.Code.Types;
using HalwayiCore.Parsers;

namespace elteNo
{
    public class FindSourceLinksTask : Microsoft.Build.Utilities.Task
    {
        [Required]
        public ITaskItem[] IncludedFiles { get; set; }

        [Required]
        public String[] IncludePaths { get; set; }

        [Output]
        public string[] FoundLinks { get; set; }

        [Output]
        public Boolean ContainsCExceptionDependency { get; set; }

        public override bool Execute()
        {
            // Paths are logged at low importance, so they show only in detailed build output.
            foreach (string path in this.IncludePaths)
                LogMessage("  Paths Provided: " + path, MessageImportance.Low);

            IncludedFile[] files = MetadataTransformer.IncludedFilesFromItems(this.IncludedFiles);

            this.FoundLinks = this.FindLinks(files);
            this.ContainsCExceptionDependency = this.DoesLinksContainDependency(this.FoundLinks, "cexception.c");

            return true;
        }

        private Boolean DoesLinksContainDependency(string[] foundLinks, string dependency)
        {
            // Only the file name is compared, so a matching file in any directory counts, and
            // ToLower on both sides makes the match ignore case.
            foreach (string link in foundLinks)
                if (System.IO.Path.GetFileName(link).ToLower() == dependency.ToLower())
                    return true;

            return false;
        }

        private string[] FindLinks(IncludedFile[] files)
        {
            string includes = string.Empty;

            foreach (IncludedFile file in files)
            {
                // An include whose options hold only one of these flags is left out of link
                // resolution entirely.
                if(Option.ContainsOnlyFlag(file.Options, "ignore") || Option.ContainsOnlyFlag(file.Options, "ignore_source"))
                    continue;

                // The finder gets every kept raw line in a single newline-separated string rather
                // than one call per include.
                includes += file.RawLine + Environment.NewLine;
            }

            System.Collections.Generic.List<string> foundLinks;
            System.Collections.Generic.List<string> unusedOutput;

            SourceLinkFinder finder = new SourceLinkFinder(new FileWrap(), new CFileParser(new OptionParser()));
            
            foundLinks = new System.Collections.Generic.List<string>();
            foundLinks.AddRange(finder.FindLinks(includes, new System.Collections.Generic.List<string>(this.IncludePaths), out unusedOutput));
            
            this.RemoveDuplicateEntries(foundLinks);

            return foundLinks.ToArray();
        }

        /// <summary>
        /// Removes repeated entries by rescanning from the start after each removal until a full
        /// pass finds none. List.Remove deletes the first occurrence, so the later copy is the one
        /// kept: for [a, b, a], the first a is removed, giving [b, a]. Comparison is exact and
        /// case-sensitive.
        /// </summary>
        private void RemoveDuplicateEntries(System.Collections.Generic.List<string> links)
        {
            bool removed = true;

            while (removed)
            {
                removed = false;

                for (int i = 0; i < links.Count && !removed; i++)
                {
                    string link = links[i];

                    for (int k = i + 1; k < links.Count; k++)
                    {
                        if (link == links[k])
                        {
                            links.Remove(link);
                            removed = true;
                            break;
                        }
                    }
                }
            }
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }
    }
}
