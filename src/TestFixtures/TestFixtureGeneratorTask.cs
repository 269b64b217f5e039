/*
 * Turns MSBuild item metadata into a project description and writes a test fixture file from it.
 * Execute first gathers search paths from the simulator toolchains, then builds one target record
 * per Targets item through PopulateTargetInfo and its metadata helpers. When SelectedTarget is
 * set, only the target with that name is kept. The result goes to ProjectFileCreator along with
 * TestFixtureFileName. Missing or unparsable numeric metadata becomes 0, and the two timeout
 * periods then fall back to the Default properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using HalwayiCore.TestFixtures;

namespace elteNo.TestFixtures
{
    public class TestFixtureGeneratorTask : Task
    {
        public ITaskItem[] Targets { get; set; }

        public String[] Variants { get; set; }

        public String[] Platforms { get; set; }


        [Required]
        public String ProjectName { get; set; }

        [Required]
        public String TestFixtureFileName { get; set; }

        [Required]
        public ITaskItem[] KnownToolChains { get; set; }

        public string SelectedTarget { get; set; }

        /// <summary>
        /// If a target does not specify a ghost timeout period this variable
        /// is used as an alternative
        /// </summary>
        public int DefaultGhostTimeoutPeriod { get; set; }

        /// <summary>
        /// If a target does not specify a simulator timeout period this variable
        /// is used as an alternative
        /// </summary>
        public int DefaultSimulatorTimeoutPeriod { get; set; }


        /// <summary>
        /// Always returns true; any exception from reading metadata or writing the file propagates
        /// to MSBuild instead of being logged here.
        /// </summary>
        public override bool Execute()
        {
            List<String> toolPaths = new List<String>();            
            foreach (ITaskItem toolChain in KnownToolChains)
            {
                // The Type comparison ignores case, and only simulator toolchains contribute
                // paths; a missing Type reads as an empty string and is skipped.
                string type = toolChain.GetMetadata("Type").ToLower();
                if (type != "simulator" && type != "sim") continue;

                // KnownPaths is a semicolon list with empty entries dropped, so "a;;b;" adds just
                // a and b.
                string[] paths_delimited = toolChain.GetMetadata("KnownPaths").Split (new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                toolPaths.AddRange(paths_delimited);
            }

            ProjectInfo projInfo = new ProjectInfo
            {
                Name = ProjectName,
                PossibleToolPaths = toolPaths.ToArray(),
                Variants = Variants,
                Platforms = Platforms
            };                         
            projInfo.Targets = PopulateTargetInfo(Targets).ToArray();
            ProjectFileCreator pfc = new ProjectFileCreator(new SystemWrapper.IO.FileWrap());
            pfc.CreateProjectFile(TestFixtureFileName, projInfo);
            return true;
        }

        private List<TargetInfo> PopulateTargetInfo(ITaskItem[] targets)
        {
            List<TargetInfo> targetInfo = new List<TargetInfo>();
            // A null Targets array yields an empty target list rather than an exception.
            foreach (ITaskItem target in targets ?? new ITaskItem[0])
            {
                TargetInfo tinfo = new TargetInfo();
                tinfo.Name = target.GetMetadata("Identity");
                // When SelectedTarget is set, every other target is skipped by a name match that
                // ignores case, so "Sim1" selects an item named "SIM1"; an empty SelectedTarget
                // keeps all targets.
                if (AValidTargetIsSelected() && tinfo.Name.ToLower() != this.SelectedTarget.ToLower()) continue;
                string cpu = find_cpu (target);               
                tinfo.Variant = target.GetMetadata("Variant");
                tinfo.Platform = target.GetMetadata("Platform");
                tinfo.CPU = cpu;
                tinfo.CPUMake = GetCPUMake(target, cpu);
                tinfo.TestsRootPath = tinfo.Name;
                tinfo.Frequency = GetInteger(target, "Frequency");
                tinfo.GhostTimeoutPeriod = GetGhostTimeoutPeriod(target);
                tinfo.SimulatorTimeoutPeriod = GetSimulatorTimeoutPeriod(target);                                
                targetInfo.Add(tinfo);
            }

            return targetInfo;
        }

        private static string find_cpu(ITaskItem target)
        {
            string cpu = target.GetMetadata("CPU");
            if (string.IsNullOrEmpty(cpu))
                cpu = target.GetMetadata("TestCPU");

            return cpu;
        }

        private int GetGhostTimeoutPeriod(ITaskItem target)
        {
            // An explicit 0 and a non-numeric value both come back from GetInteger as 0, so either
            // one falls back to DefaultGhostTimeoutPeriod; the simulator timeout below works the
            // same way.
            int gtp = GetInteger(target, "GhostTimeoutPeriod");
            if (gtp == 0)
                gtp = DefaultGhostTimeoutPeriod;

            return gtp;
        }
        private int GetSimulatorTimeoutPeriod(ITaskItem target)
        {
            int stp = GetInteger(target, "SimulatorTimeoutPeriod");
            if (stp == 0)
                stp = DefaultSimulatorTimeoutPeriod;

            return stp;
        }

        private static string GetCPUMake(ITaskItem target, string cpu)
        {
            string make;
            // An explicit CPUMake wins. Otherwise the make is guessed from the CPU prefix, checked
            // in order: "PIC18F4550" gives MCHP and "STM32F407" gives STM, while any other CPU
            // keeps the empty metadata value.
            if (string.IsNullOrEmpty(make = target.GetMetadata("CPUMake")))
            {
                string test_cpu = cpu.ToLower();
                if (test_cpu.StartsWith("p")) make = "MCHP";
                else if (test_cpu.StartsWith("stm")) make = "STM";
            }

            return make;
        }
       
        private bool AValidTargetIsSelected()
        {
            return !String.IsNullOrEmpty(this.SelectedTarget);
        }

        private static int GetInteger(ITaskItem target, string metadata)
        {
            int value = 0;
            string metadata_value = target.GetMetadata(metadata);
            // TryParse leaves value at 0 when parsing fails, so missing or malformed metadata
            // reads as 0.
            int.TryParse(metadata_value, out value);
            return value;
        }
        
        private void LogMessage(String message, MessageImportance importance)
        {
            Log.LogMessage(importance, message);
        }
                        
    }
}
