/*
 * Stand-in for the SystemWrapper package's ProcessWrap: only the members the code calls, each
 * handing on to System.Diagnostics.Process.
 */
using System.Diagnostics;
using System.IO;

namespace SystemWrapper.Diagnostics
{
    public class ProcessWrap
    {
        private readonly Process process = new Process();

        public ProcessStartInfo StartInfo { get { return process.StartInfo; } }

        public bool Start() { return process.Start(); }

        public StreamReader StandardOutput { get { return process.StandardOutput; } }

        public StreamReader StandardError { get { return process.StandardError; } }

        public void WaitForExit() { process.WaitForExit(); }

        public int ExitCode { get { return process.ExitCode; } }
    }
}
