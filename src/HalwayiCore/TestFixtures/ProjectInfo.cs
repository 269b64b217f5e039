/*
 * What the test fixture file holds: the project, the simulator tool paths, its variants,
 * platforms and targets.
 */
namespace HalwayiCore.TestFixtures
{
    public class ProjectInfo
    {
        public string Name { get; set; }
        public string[] PossibleToolPaths { get; set; }
        public string[] Variants { get; set; }
        public string[] Platforms { get; set; }
        public TargetInfo[] Targets { get; set; }
    }

    public class TargetInfo
    {
        public string Name { get; set; }
        public string Variant { get; set; }
        public string Platform { get; set; }
        public string CPU { get; set; }
        public string CPUMake { get; set; }
        public string TestsRootPath { get; set; }
        public int Frequency { get; set; }
        public int GhostTimeoutPeriod { get; set; }
        public int SimulatorTimeoutPeriod { get; set; }
    }
}
