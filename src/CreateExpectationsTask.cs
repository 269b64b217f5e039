/*
 * Reads the test-case expectations that ExpectationsParser finds in SourceCode for names with
 * TestCasePrefix. It writes them to ExpectationsFile as text, one line per expectation. Any
 * exception during parsing or writing becomes a single build error and fails the task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using HalwayiCore;
using HalwayiCore.Code.Types;
using HalwayiCore.Parsers;

namespace elteNo
{
    public class CreateExpectationsTask : Task
    {
        [Required]
        public string SourceCode { get; set; }

        [Required]
        public string TestCasePrefix { get; set; }

        [Required]
        public string ExpectationsFile { get; set; }

        public override bool Execute()
        {
            try
            {
                HalwayiCore.Parsers.ExpectationsParser expect_parser = new HalwayiCore.Parsers.ExpectationsParser( new CFileParser( new OptionParser() ), new OptionParser() );

                HalwayiCore.Parsers.TestCaseExpectation[] expectations = expect_parser.ParseExpectations( SourceCode, TestCasePrefix );

                List<string> _expectations = new List<string>( expectations.Length );
                
                foreach( TestCaseExpectation exp in expectations )
                    _expectations.Add( exp.ToString() );

                // File.WriteAllLines creates or overwrites the file, so an empty expectation list
                // still leaves an empty file behind.
                File.WriteAllLines( ExpectationsFile, _expectations.ToArray() );

                return true;
            }
            catch( Exception ex )
            {
                LogError( ExpectationsFile, 1, 1, "Fatal Error while creating expectations file: " + ex.Message );

                return false;
            }
        }

        protected void LogError( string file_name, int line_number, int column_number, string error_message )
        {
            // The same line and column are passed as both start and end, and subcategory, code and
            // help keyword are left empty.
            Log.LogError( string.Empty, string.Empty, string.Empty, file_name, line_number, column_number, line_number, column_number, error_message );
        }
    }
}
