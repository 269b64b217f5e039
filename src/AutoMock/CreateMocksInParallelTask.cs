/*
 * Runs the AutoMock tool over each mockable file through the shared parallel runner, rewriting
 * each job's metadata first. It parses macro function prototypes from the file being processed and
 * skips names listed under the item's "ignore" metadata. It keeps the prototypes the parser
 * utilities do not filter out and appends them as one --inject option, after a --mock_path
 * pointing at the final output directory.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using HalwayiCore.Code.Types;
using HalwayiCore.Parsers;
using HalwayiCore.Parsers.Utils;

namespace elteNo.AutoMock
{
	public class CreateMocksInParallelTask : GenericToolRunnerTask
	{
		[Required]
		public ITaskItem[] MockableFiles { get; set; }

		[Required]
		public string MockPrefix { get; set; }

		public CreateMocksInParallelTask()
		{
			ToolArtifactLabel = "Mock";
			ToolID = "AutoMock";
		}

		public override bool Execute()
		{
			// The base runner reads JobPrefix when naming output files and DoableFiles when
			// queuing jobs, so both must be set before base.Execute.
			JobPrefix = MockPrefix;
			DoableFiles = MockableFiles;
			return base.Execute();
		}

		protected override string PreprocessMetadata(string metadata, ITaskItem artifact, string file_to_process, string finalOutputPath)
		{
			string[] functions_to_ignore = MetadataTransformer.GetAllValuesForKey(artifact, "ignore");
			string[] macro_functions = ParseMacroFunctions(file_to_process, functions_to_ignore);
			metadata = EncodeMetadata(metadata, macro_functions, finalOutputPath);
			return metadata;
		}

		static string[] ParseMacroFunctions(string file, string[] functions_to_ignore)
		{
			// A missing file yields no macro functions, so EncodeMetadata then adds no --inject
			// option.
			if (!File.Exists(file))
				return new string[0];

			var parser = new CFileParser(new OptionParser());
			List<FunctionPrototype> prototypes = parser.ParseMacroFunctionPrototypes(File.ReadAllText(file), functions_to_ignore, false);

			var cparser_utils = new CParserUtils();
			cparser_utils.DetectInterrogators(prototypes);
			cparser_utils.DetectParameterTypes(prototypes);
			List<FunctionPrototype> macro_prototypes = cparser_utils.FilterIllegalFunctions(prototypes);

			var macro_functions = new List<string>();
			foreach (FunctionPrototype prototype in macro_prototypes)
				macro_functions.Add(prototype.ToString());
			return macro_functions.ToArray();
		}

		static string EncodeMetadata(string metadata, string[] macro_functions, string finalOutputPath)
		{
			// The metadata must contain --mock_path=; everything from its first occurrence onward
			// is dropped and replaced, e.g. "-a --mock_path=x -b" becomes "-a
			// --mock_path="<finalOutputPath>"".
			metadata = metadata.Substring(0, metadata.IndexOf("--mock_path="));
			metadata = metadata + "--mock_path=\"" + finalOutputPath + "\"";

			if (macro_functions.Length != 0)
			{
				// Prototype strings are joined with no separator, then closed with a quote and a
				// semicolon, e.g. prototypes A and B give --inject="AB";.
				string macro_def = " --inject=\"";
				foreach (string macro_function in macro_functions)
					macro_def += macro_function;
				macro_def += "\";";
				metadata += macro_def;
			}

			return metadata;
		}
	}
}
