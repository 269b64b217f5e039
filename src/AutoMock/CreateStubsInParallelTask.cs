/*
 * Runs the cstub executable directly, not through ruby, over each stubable file through the shared
 * parallel runner. It appends output, include, name and optional C types header options to each
 * job's metadata. Output files carry the stub prefix, so each finished job's output is also copied
 * to an unprefixed name beside it.
 */
using System.IO;
using Microsoft.Build.Framework;

namespace elteNo.AutoMock
{
	public class CreateStubsInParallelTask : GenericToolRunnerTask
	{
		[Required]
		public ITaskItem[] StubableFiles { get; set; }

		[Required]
		public string StubPrefix { get; set; }

		public string CTypesHeader { get; set; }

		public CreateStubsInParallelTask()
		{
			ToolArtifactLabel = "Stub";
			ToolID = "cstub";
			is_ruby_script = false;
		}

		public override bool Execute()
		{
			JobPrefix = StubPrefix;
			DoableFiles = StubableFiles;
			return base.Execute();
		}


		protected override string PreprocessMetadata(string metadata, ITaskItem artifact, string file_to_process, string finalOutputPath)
		{
			string outputFile = artifact.GetMetadata("OutputFile");
			string fileToProcess = artifact.GetMetadata("FileToProcess");

			metadata += " --output=\"" + outputFile + "\"";
			metadata += " --include=stubs.h";
			// The stub name is the prefix plus the source name without extension, e.g. prefix
			// stub_ and src/uart.c give --name=stub_uart.
			metadata += " --name=" + StubPrefix + Path.GetFileNameWithoutExtension(fileToProcess);

			// The header option is added only when the property holds non-whitespace text.
			if (!string.IsNullOrEmpty(CTypesHeader) && !string.IsNullOrWhiteSpace(CTypesHeader))
				metadata += " --c_types_header=" + CTypesHeader;
			return metadata;
		}

		protected override void JobCompleted(ToolJob job)
		{
			if (File.Exists(job.OutputFile))
			{
				string output_dir = Path.GetDirectoryName(job.OutputFile);
				// Strips the prefix by length, e.g. stub_uart.c is copied to uart.c in the same
				// directory, overwriting any existing file; this runs for failed jobs too whenever
				// the output file exists.
				string file_name = Path.GetFileName(job.OutputFile).Substring(StubPrefix.Length);
				string restored_file_path = Path.Combine(output_dir, file_name);
				File.Copy(job.OutputFile, restored_file_path, true);
			}
		}
	}
}
