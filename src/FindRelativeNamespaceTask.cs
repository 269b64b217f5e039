/*
 * An MSBuild task that derives a namespace string from the folders of TestFile below the first
 * Root entry that prefixes it. For example, root C:\proj and TestFile C:\proj\a\b\t.c give a\b. If
 * no root matches, an error is logged against the test file and the task fails.
 */
using System;
using System.IO;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace elteNo
{
    public class FindRelativeNamespaceTask
        : Microsoft.Build.Utilities.Task
    {
        [Required]
        public String TestFile { get; set; }

        [Required]
        public String[] Root { get; set; }

        [Output]
        public String RelativeNamespace { get; set; }

        public override bool Execute()
        {
            string foundRoot = String.Empty;

            foreach (string root in Root)
            {
                // StartsWith here is case-sensitive and culture-sensitive, and it also matches a
                // root that ends partway through a folder name. The first matching entry wins, so
                // the order of Root matters when entries share a prefix.
                if (this.TestFile.StartsWith(root))
                {
                    foundRoot = root;
                    break;
                }
            }

            if (String.IsNullOrEmpty(foundRoot))
            {
                LogError(this.TestFile, 1, 1, "FATAL: Root could not be determined. Cannot build test without namespace.");
                return false;
            }

            string namespaceString = TestFile.Substring(foundRoot.Length);
            // This drops the file name and keeps the surrounding separators. For the example
            // above, the remainder \a\b\t.c minus t.c gives \a\b\, which the Trim below turns into
            // a\b. Separators inside the string are kept.
            namespaceString = namespaceString.Substring(0, namespaceString.Length - Path.GetFileName(TestFile).Length);

            RelativeNamespace = namespaceString.Trim('\\', '/');

            return true;
        }

        private void LogMessage(string message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }
        protected void LogError(string file_name, int line_number, int column_number, string error_message)
        {
            Log.LogError("", "", "", file_name, line_number, column_number, line_number, column_number, error_message);
        }
    }
}
