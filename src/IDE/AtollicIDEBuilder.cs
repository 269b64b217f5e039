/*
 * Generates an Eclipse CDT style project in an existing output folder. It writes a .project file
 * listing linked source files, a .cproject file filled from an embedded template, and a .settings
 * folder with fixed preference files. Build runs these steps in order and needs these settings
 * keys: output_folder, project_root, cpu, compiler_args, linker_args, linker_script and
 * toolchain_path. A missing key throws KeyNotFoundException. Templates are read from assembly
 * resources and filled by plain string replacement of $NAME$ placeholders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;

namespace elteNo.IDE
{
    public class AtollicIDEBuilder : IProjectBuilder
    {
        #region Public Properties
        public string GeneratedProjectFile { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// The .project and .cproject files are written straight into output_folder, so that folder
        /// must already exist; only .settings is created here.
        /// </summary>
        public void Build(string project_name, List<string> source_files, List<string> directives, List<string> include_paths, Dictionary<string, string> settings)
        {
            create_project_file(project_name, source_files, settings);
            create_c_project_file(project_name, directives, include_paths, settings);
            create_settings_folder(project_name, settings);
            // Holds the output folder path, not the path of a single file.
            GeneratedProjectFile = settings["output_folder"];
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Indentation prepended to each generated listOptionValue line.
        /// </summary>
        private static string _directives_padding = "\t\t\t\t\t\t\t\t\t";
        private static string _include_paths_padding = "\t\t\t\t\t\t\t\t\t";

        private static void create_c_project_file(string project_name, List<string> directives, List<string> include_paths, Dictionary<string, string> settings)
        {
            string cpu = settings["cpu"];
            string compiler_args = settings["compiler_args"];
            string linker_args = settings["linker_args"];
            string linker_script = settings["linker_script"];
            // Each backslash in the toolchain path is doubled before it is inserted into the
            // template.
            string toolchain_install_path = settings["toolchain_path"].Replace("\\", "\\\\");
            string directives_xml = create_directives_xml(directives, _directives_padding);
            string include_paths_xml = create_include_paths_xml(include_paths, _include_paths_padding);
            
            // Removes -specs= or --specs= options ending in .specs. Example: "-O2
            // --specs=nano.specs -g" becomes "-O2  -g"; the inner double space stays because Trim
            // affects only the ends.
            compiler_args = Regex.Replace(compiler_args, @"(--?specs=)(.*?)(.specs)", "", RegexOptions.Compiled).Trim();
            linker_args = Regex.Replace(linker_args, @"(--?specs=)(.*?)(.specs)", "", RegexOptions.Compiled).Trim();

            // Each placeholder is replaced wherever it occurs. The resource name must match an
            // embedded resource.
            string project_c_config_contents = read_file("elteNo.IDE.Resources.Atollic.c_project.xml");
            project_c_config_contents = project_c_config_contents.Replace("$PROJECT_NAME$", project_name);
            project_c_config_contents = project_c_config_contents.Replace("$CPU$", cpu);
            project_c_config_contents = project_c_config_contents.Replace("$TOOLCHAIN_PATH$", toolchain_install_path);
            project_c_config_contents = project_c_config_contents.Replace("$DIRECTIVES$", directives_xml);
            project_c_config_contents = project_c_config_contents.Replace("$INCLUDE_PATHS$", include_paths_xml);
            project_c_config_contents = project_c_config_contents.Replace("$COMPILER_EXTRA_ARGS$", compiler_args);
            project_c_config_contents = project_c_config_contents.Replace("$LINKER_EXTRA_ARGS$", linker_args);
            project_c_config_contents = project_c_config_contents.Replace("$LINKER_SCRIPT$", linker_script);
            string output_dir = settings["output_folder"];
            string project_xml_path = Path.Combine(output_dir, ".cproject");
            File.WriteAllText(project_xml_path, project_c_config_contents);
        }

        private static void create_project_file(string project_name, List<string> source_files, Dictionary<string, string> settings)
        {
            string project_root = settings["project_root"];
            string project_config_contents = read_file("elteNo.IDE.Resources.Atollic.project.xml");
            project_config_contents = project_config_contents.Replace("$PROJECT_NAME$", project_name);

            StringBuilder linked_files = new StringBuilder();
            foreach (string source_file in source_files)
            {
                // Assumes each source path starts with project_root. Example: root C:\proj and
                // file C:\proj\lib\a.c give the link name src/lib/a.c.
                string relative_project_path = "src/" + source_file.Substring(project_root.Length).Trim(new char[] { '\\', '/' }).Replace('\\', '/');

                linked_files.Append("\t\t<link>" + Environment.NewLine);
                linked_files.Append("\t\t\t<name>" + relative_project_path + "</name>" + Environment.NewLine);
                linked_files.Append("\t\t\t<type>1</type>" + Environment.NewLine);
                // The location keeps the absolute path, with backslashes switched to forward
                // slashes.
                linked_files.Append("\t\t\t<location>" + source_file.Replace('\\', '/') + "</location>" + Environment.NewLine);
                linked_files.Append("\t\t</link>" + Environment.NewLine);
            }

            project_config_contents = project_config_contents.Replace("$LINKED_FILES$", linked_files.ToString());
            string destination_folder = settings["output_folder"];
            string project_xml_path = Path.Combine(destination_folder, ".project");
            File.WriteAllText(project_xml_path, project_config_contents);
        }

        private static void create_settings_folder(string project_name, Dictionary<string, string> settings)
        {
            string project_path = settings["output_folder"];
            string settings_path = Path.Combine(project_path, ".settings");
            // The folder is created only if missing. The three preference files are overwritten on
            // each run.
            if (!Directory.Exists(settings_path))
                Directory.CreateDirectory(settings_path);

            create_hardware_profile_pref_file(settings, settings_path);
            create_lang_settings_file(settings_path);
            create_builder_core_prefs_file(settings_path);
        }

        private static void create_builder_core_prefs_file(string settings_dir)
        {
            // Fixed text with no substitution. It uses the same debug configuration id as
            // language.settings.xml written below.
            string file_contents = @"eclipse.preferences.version=1
environment/buildEnvironmentInclude/com.atollic.truestudio.exe.debug.1049879376/CPATH/delimiter=;
environment/buildEnvironmentInclude/com.atollic.truestudio.exe.debug.1049879376/CPATH/operation=remove
environment/buildEnvironmentInclude/com.atollic.truestudio.exe.debug.1049879376/C_INCLUDE_PATH/delimiter=;
environment/buildEnvironmentInclude/com.atollic.truestudio.exe.debug.1049879376/C_INCLUDE_PATH/operation=remove
environment/buildEnvironmentInclude/com.atollic.truestudio.exe.debug.1049879376/append=true
environment/buildEnvironmentInclude/com.atollic.truestudio.exe.debug.1049879376/appendContributed=true
environment/buildEnvironmentLibrary/com.atollic.truestudio.exe.debug.1049879376/LIBRARY_PATH/delimiter=;
environment/buildEnvironmentLibrary/com.atollic.truestudio.exe.debug.1049879376/LIBRARY_PATH/operation=remove
environment/buildEnvironmentLibrary/com.atollic.truestudio.exe.debug.1049879376/append=true
environment/buildEnvironmentLibrary/com.atollic.truestudio.exe.debug.1049879376/appendContributed=true
";

            string file_path = Path.Combine(settings_dir, "org.eclipse.cdt.managedbuilder.core.prefs");
            File.WriteAllText(file_path, file_contents);
        }

        private static void create_lang_settings_file(string settings_dir)
        {
            // Static language settings for the Debug and Release configurations; nothing is
            // substituted.
            string file_contents = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no""?>
<project>
	<configuration id=""com.atollic.truestudio.exe.debug.1049879376"" name=""Debug"">
		<extension point=""org.eclipse.cdt.core.LanguageSettingsProvider"">
			<provider copy-of=""extension"" id=""org.eclipse.cdt.ui.UserLanguageSettingsProvider""/>
			<provider-reference id=""org.eclipse.cdt.managedbuilder.core.MBSLanguageSettingsProvider"" ref=""shared-provider""/>
			<provider class=""com.atollic.truestudio.mbs.GCCSpecsDetectorAtollicArm"" console=""false"" env-hash=""-590716436482425515"" id=""com.atollic.truestudio.mbs.provider"" keep-relative-paths=""false"" name=""Atollic ARM Tools Language Settings"" parameter=""${COMMAND} -E -P -v -dD &quot;${INPUTS}&quot;"" prefer-non-shared=""true"">
				<language-scope id=""org.eclipse.cdt.core.gcc""/>
				<language-scope id=""org.eclipse.cdt.core.g++""/>
			</provider>
		</extension>
	</configuration>
	<configuration id=""com.atollic.truestudio.configuration.release.1841932216"" name=""Release"">
		<extension point=""org.eclipse.cdt.core.LanguageSettingsProvider"">
			<provider copy-of=""extension"" id=""org.eclipse.cdt.ui.UserLanguageSettingsProvider""/>
			<provider-reference id=""org.eclipse.cdt.managedbuilder.core.MBSLanguageSettingsProvider"" ref=""shared-provider""/>
			<provider class=""com.atollic.truestudio.mbs.GCCSpecsDetectorAtollicArm"" console=""false"" env-hash=""-590716436482425515"" id=""com.atollic.truestudio.mbs.provider"" keep-relative-paths=""false"" name=""Atollic ARM Tools Language Settings"" parameter=""${COMMAND} -E -P -v -dD &quot;${INPUTS}&quot;"" prefer-non-shared=""true"">
				<language-scope id=""org.eclipse.cdt.core.gcc""/>
				<language-scope id=""org.eclipse.cdt.core.g++""/>
			</provider>
		</extension>
	</configuration>
</project>
";
            string file_path = Path.Combine(settings_dir, "language.settings.xml");
            File.WriteAllText(file_path, file_contents);
        }

        private static void create_hardware_profile_pref_file(Dictionary<string, string> settings, string settings_dir)
        {
            string cpu = settings["cpu"];
            // Only the $CPU$ placeholder is filled; every other line is fixed text.
            string file_base = @"BOARD=None
CODE_LOCATION=FLASH
ENDIAN=Little-endian
MCU=$CPU$
MCU_VENDOR=STMicroelectronics
MODEL=Pro
PROBE=SEGGER J-LINK
PROJECT_FORMAT_VERSION=2
TARGET=STM32
VERSION=9.0.0
eclipse.preferences.version=1
".Replace("$CPU$", cpu);
            string hardware_file = Path.Combine(settings_dir, "com.atollic.truestudio.debug.hardware_device.prefs");
            File.WriteAllText(hardware_file, file_base);
        }

        /// <summary>
        /// Reads a manifest resource by its full name as text, disposing both the stream and the
        /// reader.
        /// </summary>
        private static string read_file(string file)
        {
            Assembly this_exe = System.Reflection.Assembly.GetExecutingAssembly();
            string contents = String.Empty;
            using (Stream resFilestream = this_exe.GetManifestResourceStream(file))
            {
                using (StreamReader streamReader = new StreamReader(resFilestream))
                {
                    contents = streamReader.ReadToEnd();
                }
            }
            return contents;
        }

        private static string create_directives_xml(List<string> directives, string padding)
        {
            return create_list_option_xml(directives, padding);
        }

        private static string create_include_paths_xml(List<string> paths, string padding)
        {
            return create_list_option_xml(paths, padding);
        }

        /// <summary>
        /// Every entry is XML-escaped with SecurityElement.Escape, and entries containing a space
        /// are also wrapped in &amp;quot; marks. Example: C:\My Libs gives value="&amp;quot;C:\My
        /// Libs&amp;quot;", while FOO=1 is written unchanged.
        /// </summary>
        private static string create_list_option_xml(List<string> entries, string padding)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string entry in entries)
                if (entry.Contains(" "))
                    sb.Append(padding + "<listOptionValue builtIn=\"false\" value=\"&quot;" + System.Security.SecurityElement.Escape(entry) + "&quot;\"/>" + Environment.NewLine);
                else
                    sb.Append(padding + "<listOptionValue builtIn=\"false\" value=\"" + System.Security.SecurityElement.Escape(entry) + "\"/>" + Environment.NewLine);
            return sb.ToString();
        }
        #endregion
    }
}
