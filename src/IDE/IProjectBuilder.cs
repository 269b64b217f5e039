/*
 * Declares a builder that writes a project from name, sources, directives, include paths and
 * settings.
 */
using System.Collections.Generic;

namespace elteNo.IDE
{
	public interface IProjectBuilder
	{
		string GeneratedProjectFile { get; set; }

		void Build(string project_name, List<string> source_files, List<string> directives, 
					List<string> include_paths, Dictionary<string, string> settings);
	}
}
