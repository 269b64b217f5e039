/*
 * Runs a ruby script (`ruby "script" arguments`) and hands back what it printed; a script that
 * exits non-zero throws, with its output as the message.
 */
using System;
using System.Threading.Tasks;
using SystemWrapper.Diagnostics;

namespace HalwayiCore.RubyRunner
{
    public class RubyScriptRunner
    {
        private readonly ProcessWrap process;

        public RubyScriptRunner(ProcessWrap process)
        {
            this.process = process;
        }

        public string Run(string script, string arguments)
        {
            process.StartInfo.FileName = "ruby";
            process.StartInfo.Arguments = "\"" + script + "\" " + arguments;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.Start();

            Task<string> error = process.StandardError.ReadToEndAsync();
            string output = (process.StandardOutput.ReadToEnd() + " " + error.Result).Trim();
            process.WaitForExit();

            if (process.ExitCode != 0)
                throw new InvalidOperationException("ruby " + script + " exited with " + process.ExitCode + ": " + output);
            return output;
        }
    }
}
