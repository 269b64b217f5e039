/*
 * Runs an external generator tool once per input item, with at most MaximumParallelExecutions
 * processes at a time, and skips items whose output is already current. Execute records the tool's
 * timestamp, then IsFileUptoDate checks each item: it locates the source in Paths, sets the
 * OutputFile, FileToProcess and FinalOutputPath metadata and stores the parsed options in a
 * .metadata file. Outdated items are queued, started with metadata rewritten by the
 * PreprocessMetadata hook and polled every 10 ms. Jobs running past TimeoutPeriod are killed, and
 * each finished job goes to JobCompleted. A nonzero exit code or any output text counts as an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Threading;
using HalwayiCore.Parsers.Utils;
using HalwayiCore.Parsers;

namespace elteNo.AutoMock
{
	/// <summary>
	/// Tracks one tool process; ExitCode reads the process on each access, so it needs a process
	/// that has exited and has not yet been disposed by RemoveCompletedJobs.
	/// </summary>
	public class ToolJob
	{	
		public string SourceFile { get; set; }
		public string OutputFile { get; set; }
		public Process Process { get; set; }
		public bool TerminatedNormally { get; set; }
		public int ExitCode { get { return Process.ExitCode; } }
		public string Output { get; set; }
		/// <summary>
		/// Started right after the process so both redirected streams drain while it runs; its
		/// Result is read only once the process has exited or been killed.
		/// </summary>
		public System.Threading.Tasks.Task<string> OutputRead { get; set; }
		public string OptionsFile { get; set; }
	}

	public class GenericToolRunnerTask : Task
	{
		[Required]
		public string TestFile { get; set; }

		[Required]
		public string[] Paths { get; set; }

		[Required]
		public string ToolPath { get; set; }

		[Required]
		public string OutputPath { get; set; }

		/// <summary>
		/// Compared against milliseconds elapsed since the process start time.
		/// </summary>
		[Required]
		public int TimeoutPeriod { get; set; }

		[Required]
		public int MaximumParallelExecutions { get; set; }

		[Output]
		public int ErrorCount { get; set; }

		protected string ToolID { get; set; }
		protected string ToolArtifactLabel { get; set; }
		protected string JobPrefix { get; set; }
		protected ITaskItem[] DoableFiles { get; set; }
		/// <summary>
		/// True by default, so the tool path is passed as a script argument to ruby; a subclass
		/// running a native tool sets it false in its constructor.
		/// </summary>
		protected bool is_ruby_script { get; set; }
		/// <summary>
		/// Set in Execute and compared in IsFileUptoDate, so a tool newer than an output forces
		/// regeneration.
		/// </summary>
		protected DateTime ToolTimeStamp { get; set; }

		public GenericToolRunnerTask()
		{
			is_ruby_script = true;
		}

		public override bool Execute()
		{
			ToolTimeStamp = File.GetLastWriteTime(ToolPath);
			return ExecuteToolInParallel();
		}

		protected bool ExecuteToolInParallel()
		{
			// IsFileUptoDate increments this for each item whose source cannot be found and still
			// reports the item outdated, so any nonzero count after the scan returns before a
			// process starts.
			ErrorCount = 0;

			var outdated_job_files = new Queue<ITaskItem>();
			foreach (ITaskItem job_file in DoableFiles)
			{
				if (IsFileUptoDate(job_file))
				{
					LogMessage(ToolArtifactLabel + " is up-to-date: " + job_file.GetMetadata("OutputFile"), MessageImportance.Low);
					continue;
				}
				outdated_job_files.Enqueue(job_file);
			}

			if (ErrorCount != 0)
				return false;

			var artifacts_being_generated = new List<ToolJob>();

			// Loops until the queue is empty and every running job has finished; each pass tops up
			// the running list, polls, logs failures and removes completed jobs.
			while (outdated_job_files.Count > 0 || artifacts_being_generated.Count > 0)
			{
				// spawn new jobs process
				while (artifacts_being_generated.Count < MaximumParallelExecutions && outdated_job_files.Count > 0)
					artifacts_being_generated.Add(SpawnANewJobProcess(outdated_job_files));

				// poll completed jobs
				var jobs_completed = PollForJobsCompleted(artifacts_being_generated);

				//process completed jobs, with or without errors
				foreach (var job_completed in jobs_completed)
				{
					// Any non-whitespace output counts as failure even with exit code 0, and a
					// killed job is judged by the same test.
					if (job_completed.ExitCode != 0 || (!string.IsNullOrEmpty(job_completed.Output) && !string.IsNullOrWhiteSpace(job_completed.Output)))
					{
						string file_name = job_completed.SourceFile;
						int line_number = 1;
						int column_number = 1;
						string message = "<exit code: " + job_completed.ExitCode + "> while generating " + ToolArtifactLabel + ": " + job_completed.Output;
						LogError(file_name, line_number, column_number, message);
						this.ErrorCount++;
						File.Delete(job_completed.OptionsFile); // forget the new metadata, so that the next build runs the tool again
					}
				}

				RemoveCompletedJobs(artifacts_being_generated, jobs_completed);
				// A short pause between polls keeps the loop from spinning at full CPU while jobs
				// run.
				Thread.Sleep(10);
			}

			return (ErrorCount == 0);
		}

		ToolJob SpawnANewJobProcess(Queue<ITaskItem> outdated_artifacts)
		{
			ITaskItem artifact = outdated_artifacts.Dequeue();
			// Doubled backslashes are collapsed and written back to the item, so
			// PreprocessMetadata overrides that read the item see the same paths as the job.
			string outputFile = artifact.GetMetadata("OutputFile").Replace(@"\\", @"\");
			string fileToProcess = artifact.GetMetadata("FileToProcess").Replace(@"\\", @"\");
			artifact.SetMetadata("OutputFile", outputFile);
			artifact.SetMetadata("FileToProcess", fileToProcess);

			string metadata = artifact.GetMetadata("Metadata");
			string finalOutputPath = artifact.GetMetadata("FinalOutputPath");

			// By now IsFileUptoDate has filled in the item's path metadata, which the hook may
			// read.
			metadata = PreprocessMetadata(metadata, artifact, fileToProcess, finalOutputPath);

			LogMessage("Creating " + ToolArtifactLabel + " <" + outputFile + "> from <" + fileToProcess + "> with: " + metadata, MessageImportance.Low);
			
			var job_being_generated = new ToolJob();
			job_being_generated.SourceFile = fileToProcess;
			job_being_generated.OutputFile = outputFile;
			// The source path is lowercased before it reaches the tool's command line.
			job_being_generated.Process = this.CreateToolProcess(fileToProcess.ToLower(), metadata);
			// This is the same path IsFileUptoDate writes the parsed options to, so deleting it on
			// failure makes the next build see the metadata as outdated.
			job_being_generated.OptionsFile = Path.Combine(this.OutputPath, artifact.GetMetadata("Identity") + ".metadata");
			job_being_generated.Process.Start();
			// Reading can start only after Start and relies on the redirection set up in
			// CreateToolProcess.
			job_being_generated.OutputRead = read_tool_output(job_being_generated.Process);
			return job_being_generated;
		}

		List<ToolJob> PollForJobsCompleted(List<ToolJob> artifacts_being_generated)
		{
			var jobs_completed = new List<ToolJob>();
			foreach (var job_being_generated in artifacts_being_generated)
			{
				Process job_process = job_being_generated.Process;

				// For an exited job, Result blocks only until both streams reach end of file.
				if (job_process.HasExited)
				{
					job_being_generated.Output = job_being_generated.OutputRead.Result;
					job_being_generated.TerminatedNormally = true;
					jobs_completed.Add(job_being_generated);
					continue;
				}

				// Timeout is measured from the process start time, e.g. a TimeoutPeriod of 30000
				// allows 30 seconds.
				if ((DateTime.Now - job_process.StartTime).TotalMilliseconds > this.TimeoutPeriod)
				{
					try
					{
						// Kill is retried until the process reports exit; Kill throws once the
						// process has already exited, and such exceptions are ignored.
						while (!job_process.HasExited)
							job_process.Kill();
					}
					catch (Exception) { }

					job_being_generated.Output = job_being_generated.OutputRead.Result;
					// Recorded as abnormal, but the error check in the main loop looks only at
					// exit code and output.
					job_being_generated.TerminatedNormally = false;
					jobs_completed.Add(job_being_generated);
					continue;
				}
			}
			return jobs_completed;
		}

		void RemoveCompletedJobs(List<ToolJob> artifacts_being_generated, List<ToolJob> jobs_done)
		{
			foreach (ToolJob job in jobs_done)
			{
				// JobCompleted runs before Dispose, so a hook can still read the job's process.
				JobCompleted(job);
				artifacts_being_generated.Remove(job);
				job.Process.Dispose();
			}
		}

		// both streams are read while the tool runs, so a tool that writes more than a pipe holds does not block
		static async System.Threading.Tasks.Task<string> read_tool_output(Process job_process)
		{
			// The error read is started before stdout is awaited so both drain together; the
			// result is stdout, a space and stderr, trimmed, so two empty streams give an empty
			// string.
			System.Threading.Tasks.Task<string> error = job_process.StandardError.ReadToEndAsync();
			string result = await job_process.StandardOutput.ReadToEndAsync().ConfigureAwait(false) + " " + await error.ConfigureAwait(false);
			return result.Trim();
		}

		/// <summary>
		/// Returns the first existing combination in Paths order, skipping the entry exactly equal
		/// to path_to_exclude, or an empty string when none exists; IsFileUptoDate passes
		/// OutputPath so generated files are not taken as sources.
		/// </summary>
		string find_file(string file, string[] paths, string path_to_exclude)
		{
			foreach (string path in paths)
			{
				if (path == path_to_exclude)
				{
					continue;
				}
				string search = Path.Combine(path, file);
				if (File.Exists(search))
					return search;
			}
			return string.Empty;
		}

		/// <summary>
		/// Stream redirection requires UseShellExecute to be false, and read_tool_output depends on
		/// that redirection.
		/// </summary>
		Process CreateToolProcess(string artifact_file, string metadata)
		{
			var tool_process = new Process();
			if (is_ruby_script)
			{
				tool_process.StartInfo.FileName = "ruby";
				tool_process.StartInfo.Arguments = "\"" + this.ToolPath + "\" " + this.CreateToolArguments(artifact_file, metadata);
			}
			else
			{
				tool_process.StartInfo.FileName = this.ToolPath;
				tool_process.StartInfo.Arguments = this.CreateToolArguments(artifact_file, metadata);
			}
			tool_process.StartInfo.RedirectStandardOutput = true;
			tool_process.StartInfo.RedirectStandardError = true;
			tool_process.StartInfo.CreateNoWindow = true; //Do not change
			tool_process.StartInfo.UseShellExecute = false; //Do not change
			return tool_process;
		}

		/// <summary>
		/// Hook called once per finished job, failed or not, before its process is disposed.
		/// </summary>
		protected virtual void JobCompleted(ToolJob job) { }

		//This function is to allow inherited classes a chance to rewrite metadata before the tool starts to execute.
		protected virtual string PreprocessMetadata(string metadata, ITaskItem artifact, string file_to_process, string finalOutputPath)
		{
			return metadata;
		}

		protected virtual string CreateToolArguments(string artifact_file, string metadata)
		{
			// The default command line is the quoted source path followed by the metadata.
			return "\"" + artifact_file + "\" " + metadata;
		}

		protected virtual bool IsFileUptoDate(ITaskItem job_file)
		{
			//if the metadata changed or the job_file file or the tool is newer than its generated artifact, regenerate artifacts
			string file = job_file.GetMetadata("Identity");
			// The item identity is treated as a path relative to each search directory.
			string file_to_process = find_file(file, Paths, this.OutputPath);
			if (string.IsNullOrEmpty(file_to_process))
			{
				LogError(this.TestFile, 1, 1, this.ToolID + ": File Not Found: '" + file + "'. " + ToolArtifactLabel + " generation failed.");
				ErrorCount++;
				return false;
			}

			// The identity's directory is mirrored under OutputPath and created, e.g. identity
			// drv/uart.h with prefix mock_ gives output file OutputPath/drv/mock_uart.h.
			string file_path = Path.GetDirectoryName(file);
			string output_path = Path.Combine(this.OutputPath, file_path);
			Directory.CreateDirectory(output_path);

			string output_file = Path.Combine(output_path, JobPrefix + Path.GetFileName(file));
			job_file.SetMetadata("OutputFile", output_file);
			job_file.SetMetadata("FileToProcess", file_to_process);
			job_file.SetMetadata("FinalOutputPath", output_path);
			string metadata = job_file.GetMetadata("Metadata");
			string options_file = Path.Combine(this.OutputPath, file + ".metadata");
			string[] new_metadata;

			// Changed options are saved before the tool runs; if the job fails, the main loop
			// deletes this file again.
			if (is_metadata_outdated(file, metadata, options_file, out new_metadata))
			{
				File.WriteAllLines(options_file, new_metadata);
				return false;
			}

			DateTime new_file_timestamp = File.GetLastWriteTime(file_to_process);
			DateTime old_file_timestamp = File.GetLastWriteTime(output_file);

			// Current only if the output is strictly newer than both the source and the tool; a
			// missing output gets the very old timestamp GetLastWriteTime returns for absent
			// files, so it is regenerated.
			if (new_file_timestamp < old_file_timestamp && this.ToolTimeStamp < old_file_timestamp)
				return true;

			return false;
		}

		bool is_metadata_outdated(string doable_file_name, string metadata, string options_file, out string[] new_metadata)
		{
			var options_parser = new OptionParser();
			Option[] options = options_parser.ParseOptions(metadata);
			var options_list = new List<string>(options.Length);

			foreach (Option option in options)
				options_list.Add(option.KeyValuePair);

			new_metadata = options_list.ToArray();
			// The new option list is returned even when no file exists, so the caller can write
			// it.
			if (!File.Exists(options_file))
				return true;

			string[] old_metadata = File.ReadAllLines(options_file);
			// Options are compared as a set of lines, requiring the same count and every old line
			// to be present, so reordering options alone does not count as a change.
			if (options_list.Count != old_metadata.Length)
				return true;
			for (int i = 0; i < old_metadata.Length; i++)
			{
				if (!options_list.Contains(old_metadata[i]))
					return true;
			}
			return false;
		}

		protected void LogMessage(string message, MessageImportance importance)
		{
			Log.LogMessage(importance, message);
		}

		protected string FormatMessageForLogging(string message)
		{
			// CRLF breaks become four spaces so multi-line tool output stays on one logged line; a
			// lone LF is left as is.
			message = message.Replace("\r\n", "    ");
			return message;
		}

		protected void LogMessageWithoutFormatting(string message, MessageImportance importance)
		{
			Log.LogMessage(importance, message);
		}

		protected void LogError(string file_name, int line_number, int column_number, string error_message)
		{
			error_message = FormatMessageForLogging(error_message);
			// The same line and column are passed as both start and end position.
			Log.LogError("", "", "", file_name, line_number, column_number, line_number, column_number, error_message);
		}

		protected void LogWarning(string file_name, int line_number, int column_number, string warning_message)
		{
			warning_message = FormatMessageForLogging(warning_message);
			Log.LogWarning("", "", "", file_name, line_number, column_number, line_number, column_number, warning_message);
		}
	}
}
