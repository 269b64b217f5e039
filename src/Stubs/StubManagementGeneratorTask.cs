using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace elteNo.Stubs
{
    public class StubManagementGeneratorTask : Task
    {
        public string [] GeneratedFiles { get; set; }

        [Required]
        public string BasePath { get; set; }

        [Required]
        public string OutputFile { get; set; }

        public override bool Execute()
        {
            try
            {
                if (GeneratedFiles == null) GeneratedFiles = new string [0];
                List<string> relative_files = new List<string> ();
                List<string> only_names = new List<string> ();
                char[] trim_chars = new char [] { ' ', '\\', '/' };
                foreach (string file in GeneratedFiles)
                {
                    string split_file_name = file.Replace(BasePath, "").Trim (trim_chars);
                    relative_files.Add(split_file_name);
                    only_names.Add(Path.GetFileNameWithoutExtension(split_file_name));
                }                

                generate_header_file (relative_files, only_names, Path.ChangeExtension(OutputFile, ".h"));

                string head = Path.GetFileName(Path.ChangeExtension(OutputFile, ".h"));
                generate_source_file(relative_files, only_names, OutputFile, head);
            }
            catch (Exception e)
            {
                Log.LogErrorFromException(e);
                return false;
            }
            return true;
        }

        private void generate_header_file(List<string> relative_files, List<string> only_names, string header_name)
        {
            List<string> lines = new List<string>();
            lines.Add("/* AUTO GENERATED. DO NOT EDIT */" + Environment.NewLine);

            lines.Add("#ifndef __STUB_MANAGEMENT_H__");
            lines.Add("#define __STUB_MANAGEMENT_H__");
            lines.Add(Environment.NewLine);

            lines.Add ("void Stubs_Reset ( void );");
            lines.Add ("void Stubs_Setup ( void );");
            lines.Add(Environment.NewLine);

            lines.Add ("#endif");
            
            File.WriteAllLines(header_name, lines.ToArray());
        }

        private void generate_source_file(List<string> relative_files, List<string> only_names, string source_file_name, string header_name)
        {
            List<string> lines = new List<string>();
            lines.Add("/* AUTO GENERATED. DO NOT EDIT */" + Environment.NewLine);
            lines.Add("#include <" + header_name +">");
            foreach(string rel_file in relative_files)
                lines.Add(String.Format("#include <{0}>",Path.ChangeExtension(rel_file, ".h")));

            lines.Add(Environment.NewLine + "void Stubs_Reset (void)");
            lines.Add("{");
            foreach (string name in only_names)
                lines.Add(String.Format("\t{0}_Reset();", name));

            lines.Add("}");

            lines.Add(Environment.NewLine + "void Stubs_Setup (void)");
            lines.Add("{");
            lines.Add("\tStubs_Reset();");
            lines.Add("}");

            File.WriteAllLines(source_file_name, lines.ToArray());
        }

        protected string FormatMessageForLogging(string message)
        {
            message = message.Replace("\r\n", "    ");
            return message;
        }

        protected void LogMessage(String message, MessageImportance importance = MessageImportance.High)
        {
            Log.LogMessage(importance, message);
        }

        protected void LogError(string file_name, int line_number, int column_number, string error_message)
        {
            error_message = FormatMessageForLogging(error_message);
            Log.LogError(string.Empty, string.Empty, string.Empty, file_name, line_number, column_number, line_number, column_number, error_message);
        }

    }
}
