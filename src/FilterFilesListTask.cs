/*
 * Narrows the Files items to those that the Glob pattern matches under any of the
 * semicolon-separated Folders, resolving relative folders against Root. Execute splits and roots
 * the folders and lists every item's Identity. It then asks FileGlobber to resolve the pattern
 * against those names once per folder. Finally it merges the per-folder results in folder order,
 * drops repeated names and maps each name back to its original item so its metadata is kept.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using HalwayiCore;
using System.Collections.Generic;
using System.IO;

namespace elteNo
{
    public class FilterFilesListTask : Task
    {
        [Required]
        public ITaskItem[] Files { get; set; }

        [Required]
        public string Folders { get; set; }

        [Required]
        public string Root { get; set; }

        [Required]
        public string Glob { get; set; }
        
        [Output]
        public ITaskItem[] FilteredFiles { get; set; }

        public override bool Execute()
        {
            string[] root_folders = MakeFoldersAbsolute();

            // With no folders, FilteredFiles is left unset rather than set to an empty array.
            if( root_folders.Length == 0 )
                return true;

            string[] files = GetFileListFromPassedItems();

            List<string>[] globbed_files = FindMatchingFilesInEveryFolder( files, root_folders );

            List<ITaskItem> final_filename_list = CreateAUniqueListOfFoundFiles( globbed_files );

            // The output holds the original ITaskItem objects taken from Files, not new items.
            FilteredFiles = final_filename_list.ToArray();

            return true;
        }


        /// <summary>
        /// Repeats are detected with an exact, case-sensitive Contains, while FindFile matches
        /// ignoring case; a name the globber returns that no item carries yields null and is
        /// dropped.
        /// </summary>
        private List<ITaskItem> CreateAUniqueListOfFoundFiles( List<string>[] filtered_files_array )
        {
            List<string> unique_filenames_found = new List<string>();
            List<ITaskItem> unique_filenames_in_TaskItem = new List<ITaskItem>();

            foreach (List<string> files in filtered_files_array)
            {
                foreach (string file in files)
                    if (!unique_filenames_found.Contains(file))
                    {
                        unique_filenames_found.Add(file);
                        ITaskItem item = FindFile(file);

                        if (item != null)
                            unique_filenames_in_TaskItem.Add(item);
                    }
            }

            return unique_filenames_in_TaskItem;
        }

        private List<string>[] FindMatchingFilesInEveryFolder( string[] files, string[] root_folders )
        {
            // Each folder gets its own list, so the merge takes matches from earlier folders
            // first.
            List<string>[] file_found_in_folders_lists = CreateSeperateListForEachFolder( root_folders.Length );

            FileGlobber globber = new FileGlobber();

            for( int i = 0; i < root_folders.Length; i++ )
                file_found_in_folders_lists[ i ].AddRange( globber.ResolveFiles( files, Glob, root_folders[ i ], true ) );

            return file_found_in_folders_lists;
        }

        private static List<string>[] CreateSeperateListForEachFolder( int length )
        {
            List<string>[] file_found_in_folders_lists = new List<string>[ length ];

            for( int i = 0; i < file_found_in_folders_lists.Length; i++ )
                file_found_in_folders_lists[i] = new List<string>();

            return file_found_in_folders_lists;
        }

        private string[] MakeFoldersAbsolute()
        {
            // Example: Folders "src;;C:\lib" with Root "C:\proj" gives "C:\proj\src" and "C:\lib";
            // the empty entry between the semicolons is removed by the split.
            string[] root_folders = Folders.Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries );

            for( int i = 0; i < root_folders.Length; i++ )
                if( !Path.IsPathRooted( root_folders[ i ] ) )
                    root_folders[ i ] = Path.Combine( Root, root_folders[ i ] );

            return root_folders;
        }

        private ITaskItem FindFile( string filename )
        {
            // Returns the first item whose Identity equals the name ignoring case, or null when
            // none does.
            filename = filename.ToLower();

            foreach( ITaskItem file in this.Files )
                if( file.GetMetadata( "Identity" ).ToLower() == filename )
                    return file;

            return null;
        }

        private string[] GetFileListFromPassedItems()
        {
            string[] files = new string[ Files.Length ];

            for(int i = 0; i < Files.Length; i++)
                files[ i ] = Files[ i ].GetMetadata( "Identity" );

            return files;
        }
    }
}
