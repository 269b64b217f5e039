/*
 * Reports whether Entry appears as a substring of Metadata, ignoring case unless
 * CaseSensitiveSearch is set. Null or empty Metadata leaves Result at false.
 */
using System;
using System.Linq;

using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace elteNo.Helpers
{
    public class MetadataContainsEntryTask : Task
    {

        #region Optional Properties
        public string Metadata { get; set; }
        public bool CaseSensitiveSearch { get; set; }
        #endregion
        #region Required Properties
        [Required]
        public string Entry { get; set; }
        #endregion
        #region Output Properties
        [Output]
        public bool Result { get; set; }
        #endregion

        public override bool Execute()
        {
            if (!String.IsNullOrEmpty(Metadata))
            {
                if (!CaseSensitiveSearch)
                {
                    // Lowercasing overwrites both properties. Because this is a substring test,
                    // "--Foo=1" contains "foo", and "--foo" also matches "--foobar".
                    Metadata = Metadata.ToLower();
                    Entry = Entry.ToLower();
                }
                Result = Metadata.Contains(Entry);
            }
            return true;
        }

    }
}
