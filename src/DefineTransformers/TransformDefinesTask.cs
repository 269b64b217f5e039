/*
 * Rewrites a semicolon-separated list of directives, putting Replacement in place of the first
 * Symbol in each and joining any later pieces with spaces, then exposes the result as
 * ProcessedOutput. Errors while splitting fail the task through the MSBuild log.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace elteNo.DefineTransformers
{
	public class TransformDefinesTask : Task
	{
		public string Directives { get; set; }

		[Required]
		public char Symbol { get; set; }

		[Required]
		public char Replacement { get; set; }

		[Output]
		public string ProcessedOutput { get; set; }

		public override bool Execute()
		{
			string transformed_directives = String.Empty;

			// Blank input succeeds with ProcessedOutput left unset.
			if (String.IsNullOrEmpty(Directives) || String.IsNullOrWhiteSpace(Directives))
				return true;

			// Line breaks and tabs are removed, not turned into spaces, so text split across lines
			// is joined directly.
			Directives = Directives.Replace("\r\n", "");
			Directives = Directives.Replace("\r", "");
			Directives = Directives.Replace("\n", "");
			Directives = Directives.Replace("\t", "");

			string[] directives_tokens = Directives.Trim().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

			try
			{
				foreach (string directive in directives_tokens)
				{
					// Empty pieces are dropped, so repeated symbols collapse; e.g. Symbol '=' and
					// Replacement ' ' turn A=1;B;C=x=y into "A 1;B;C x y;".
					string[] define_token = directive.Split(new char[] { Symbol }, StringSplitOptions.RemoveEmptyEntries);
					// A directive made only of Symbol characters splits to nothing, so this index
					// throws and the catch logs the error and fails the task.
					string transformed_define = define_token[0];

					if (define_token.Length > 1)
					{
						transformed_define += Replacement + define_token[1];
						for (int i = 2; i < define_token.Length; i++)
							transformed_define += " " + define_token[i];
					}

					transformed_directives += transformed_define + ";";
				}
			}
			catch (Exception e)
			{
				Log.LogErrorFromException(e);
				return false;
			}

			ProcessedOutput = transformed_directives;
			return true;
		}

		void LogMessage(string message, MessageImportance importance)
		{
			Log.LogMessage(importance, message);
		}
	}
}
