/*
 * Appends Entry to Metadata after a single space, treating a null Metadata as empty. Example:
 * "--a" plus "--b" gives "--a --b", and null plus "--b" gives " --b".
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace elteNo.Helpers
{
    public class MetadataAppendEntryTask
        : Task
    {
        #region Optional Properties
        public string Metadata { get; set; }
        #endregion
        #region Required Properties
        [Required]
        public string Entry { get; set; }
        #endregion
        #region Output Properties
        [Output]
        public string ProcessedMetadata { get; set; }
        #endregion

        public override bool Execute()
        {
            if (Metadata == null)
                Metadata = string.Empty;
            ProcessedMetadata = Metadata + " " + Entry;
            return true;
        }
    }
}
