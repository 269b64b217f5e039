/*
 * A small IBuildEngine that keeps what a task logs, so a test can run a task as MSBuild does.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Build.Framework;

namespace elteNo.Tests
{
    /// <summary>
    /// Stores each logged event in public lists that tests read and clear, with custom events going
    /// into Messages beside ordinary ones. ContinueOnError is false and BuildProjectFile always
    /// returns false, so a task that tries to build another project gets a failure.
    /// </summary>
    public class FakeBuildEngine : IBuildEngine
    {
        public List<BuildErrorEventArgs> Errors = new List<BuildErrorEventArgs>();
        public List<BuildWarningEventArgs> Warnings = new List<BuildWarningEventArgs>();
        public List<string> Messages = new List<string>();

        public bool ContinueOnError { get { return false; } }
        public int LineNumberOfTaskNode { get { return 0; } }
        public int ColumnNumberOfTaskNode { get { return 0; } }
        public string ProjectFileOfTaskNode { get { return "test.proj"; } }

        public void LogErrorEvent(BuildErrorEventArgs e) { Errors.Add(e); }
        public void LogWarningEvent(BuildWarningEventArgs e) { Warnings.Add(e); }
        public void LogMessageEvent(BuildMessageEventArgs e) { Messages.Add(e.Message); }
        public void LogCustomEvent(CustomBuildEventArgs e) { Messages.Add(e.Message); }

        public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs)
        {
            return false;
        }
    }
}
