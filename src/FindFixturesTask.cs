/*
 * Collects the files reachable through test fixtures among the IncludedFiles items and appends
 * them to the item list. An included file counts as a fixture when its file name starts with
 * FixturePrefix, ignoring case. Each fixture is looked up in the first of the semicolon-separated
 * SearchPaths that holds it and parsed for its own includes, which are searched again for
 * fixtures. read_fixtures stops any fixture from being read twice. Execute keeps the original
 * items and adds every returned include not yet listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using HalwayiCore;
using HalwayiCore.Parsers;

namespace elteNo
{
    public class FindFixturesTask : Task
    {
        [Required]
        public string FixturePrefix { get; set; }

        [Required]
        public string SearchPaths { get; set; }

        [Required]
        public ITaskItem[] IncludedFiles { get; set; }

        [Output]
        public ITaskItem[] UpdatedFileList { get; set; }

        [Output]
        public string[] FoundFixtures { get; set; }

        public override bool Execute()
        {
            // An empty prefix would match every file name in isFixture, so a missing or blank
            // prefix fails the task before any file is read.
            if( string.IsNullOrEmpty( FixturePrefix ) || string.IsNullOrWhiteSpace( FixturePrefix ) )
            {
                LogError( string.Empty, 1, 1, "No Fixture prefix provided." );
                return false;
            }

            List<HalwayiCore.Code.Types.IncludedFile> fixtures = FindFixtures();

            List<ITaskItem> filenames           = new List<ITaskItem>();
            List<string>    filenames_as_string = new List<string>();

            // The original items go first and unchanged, so UpdatedFileList keeps the caller's
            // order and metadata.
            foreach( ITaskItem item in IncludedFiles )
            {
                filenames.Add( item );
                filenames_as_string.Add( item.GetMetadata( "Identity" ) );
            }

            foreach( HalwayiCore.Code.Types.IncludedFile f in fixtures )
            {
                string filename_found = f.Name;

                // Names compare ignoring case, so "Fix_A.h" and "fix_a.h" count as one file;
                // repeats within the found list are skipped too, because each added name joins
                // filenames_as_string.
                if( IsFileAlreadyIncluded( filenames_as_string, filename_found ) )
                    continue;

                TaskItem item = new TaskItem( f.Name );
                item.SetMetadata( "Raw", f.RawLine );
                item.SetMetadata( "RawMetadata", f.Metadata );

                filenames.Add( item );
                filenames_as_string.Add( f.Name );
            }

            UpdatedFileList = filenames.ToArray();
            // FoundFixtures lists every name in UpdatedFileList, including the original items, not
            // just fixtures.
            FoundFixtures   = filenames_as_string.ToArray();

            return true;
        }

        private bool IsFileAlreadyIncluded( List<string> already_included_names, string file_name )
        {
            file_name = file_name.ToLower();

            foreach( string filename in already_included_names )
                if( filename.ToLower() == file_name )
                    return true;

            return false;
        }

        private List<HalwayiCore.Code.Types.IncludedFile> FindFixtures()
        {
            string[] search_paths = SearchPaths.Split( new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries );
            HalwayiCore.Code.Types.IncludedFile[] files = MetadataTransformer.IncludedFilesFromItems( IncludedFiles );
            // read_fixtures is recreated on each call, so names read by an earlier Execute on the
            // same task object do not block this one.
            read_fixtures = new HashSet<string>();

            return FindFixturesRecursively( files, search_paths );
        }

        /// <summary>
        /// Returns the includes of the fixtures in included_files and, recursively, of fixtures
        /// among those, but not the given fixtures themselves. Example with prefix "fix_": fix_a.h
        /// includes util.h and fix_b.h, and fix_b.h includes fix_a.h. The result is util.h,
        /// fix_b.h, fix_a.h, and the recursion ends because fix_a.h was already read.
        /// </summary>
        private List<HalwayiCore.Code.Types.IncludedFile> FindFixturesRecursively( HalwayiCore.Code.Types.IncludedFile[] included_files, string[] paths )
        {
            List<HalwayiCore.Code.Types.IncludedFile> fixtures = new List<HalwayiCore.Code.Types.IncludedFile>();

            foreach( HalwayiCore.Code.Types.IncludedFile file in included_files )
                if( isFixture( file ) )
                    fixtures.Add( file );

            HalwayiCore.Parsers.CFileParser include_parser = new HalwayiCore.Parsers.CFileParser( new HalwayiCore.Parsers.OptionParser() );

            List<HalwayiCore.Code.Types.IncludedFile> _fixtures = new List<HalwayiCore.Code.Types.IncludedFile>();

            foreach( HalwayiCore.Code.Types.IncludedFile f in fixtures )
            {
                // a fixture is read once, so fixtures that include each other end the recursion
                if( !read_fixtures.Add( f.Name.ToLower() ) )
                    continue;

                string actual_path = FindFile( f.Name, paths );

                // A fixture not found under any search path is skipped without a message, and its
                // includes are not followed.
                if( string.IsNullOrEmpty( actual_path ) )
                    continue;

                string c_code = File.ReadAllText( actual_path );

                HalwayiCore.Code.Types.IncludedFile[] files = include_parser.GetIncludedFileListWithMetadata( c_code );

                _fixtures.AddRange( files );
                _fixtures.AddRange( FindFixturesRecursively( files, paths ) );
            }

            return _fixtures;
        }

        private HashSet<string> read_fixtures;

        private bool isFixture( HalwayiCore.Code.Types.IncludedFile file )
        {
            // Only the file-name part is tested, so "sub/fix_a.h" matches the prefix "fix_".
            return Path.GetFileName( file.Name.ToLower() ).StartsWith( FixturePrefix.ToLower() );
        }

        private string FindFile( string file_name, string[] paths )
        {
            string file_absolute_path = string.Empty;

            foreach( string path in paths )
            {
                // Path.Combine returns file_name itself when it is rooted, so an absolute include
                // is checked as given; an empty result means no search path holds the file.
                string actual_path = Path.Combine( path, file_name );

                if( File.Exists( actual_path ) )
                {
                    file_absolute_path = actual_path;
                    break;
                }
            }

            return file_absolute_path;
        }


        protected string FormatMessageForLogging( string message )
        {
            // Windows line breaks become four spaces so a multi-line message logs as one line; a
            // lone "\n" is left as is.
            message = message.Replace( "\r\n", "    " );

            return message;
        }

        protected void LogMessageWithoutFormatting( string message, MessageImportance importance )
        {
            Log.LogMessage( importance, message );
        }

        protected void LogError( string file_name, int line_number, int column_number, string error_message )
        {
            error_message = FormatMessageForLogging( error_message );

            Log.LogError( "", "", "", file_name, line_number, column_number, line_number, column_number, error_message );
        }

        private void LogMessage( string message, MessageImportance importance )
        {
            Log.LogMessage( importance, message );
        }
    }
}
