/*
 * Runs TargetParserTask as MSBuild would and expects the licence check to fail Execute, with the
 * first logged error mentioning the licence.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Xunit;

namespace elteNo.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void TargetParserTask_is_refused_by_the_licence_check()
        {
            FakeBuildEngine engine = new FakeBuildEngine();
            TargetParserTask task = new TargetParserTask { BuildEngine = engine, Targets = new ITaskItem[] { new TaskItem("pc") } };

            Assert.False(task.Execute());
            Assert.Contains("licence", engine.Errors[0].Message);
        }
    }
}
