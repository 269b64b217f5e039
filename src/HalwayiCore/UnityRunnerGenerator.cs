/*
 * Generates a test runner for a C test file with the runner generator script
 * generate_test_runner.rb found in script_path:
 *   ruby "<script_path>/generate_test_runner.rb" "test" "generated" [--plugins=a,b] [--includes=x.h,y.h]
 */
using System.IO;
using HalwayiCore.RubyRunner;

namespace HalwayiCore
{
    public class UnityRunnerGenerator
    {
        private readonly RubyScriptRunner runner;

        public UnityRunnerGenerator(RubyScriptRunner runner)
        {
            this.runner = runner;
        }

        public void GenerateRunner(string test, string script_path, string generated, string[] plugins, string[] includes)
        {
            string arguments = "\"" + test + "\" \"" + generated + "\"";
            if (plugins != null && plugins.Length > 0)
                arguments += " --plugins=" + string.Join(",", plugins);
            if (includes != null && includes.Length > 0)
                arguments += " \"--includes=" + string.Join(",", includes) + "\"";

            runner.Run(Path.Combine(script_path, "generate_test_runner.rb"), arguments);
        }
    }
}
