/*
 * Picks the toolchain for a CPU by checking the CPU name against each toolchain item's
 * SupportedCPUFamilies prefixes. The first match wins: its Identity becomes DiscoveredToolchain,
 * and its KnownPaths metadata is split into ToolChainPaths. The static helpers can also be called
 * without running the task. Execute throws when nothing matches instead of returning false.
 */
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System;

namespace elteNo
{
    /// <summary>
    /// This task uses the Toolchain item list to find the relevant configuration
    /// that is needed to propagate the build flags for the non-MSBuild build systems
    /// (like CMake and Waf).
    /// </summary>
    public class ToolchainDiscoveryTask : Task
    {
        /// <summary>
        /// This property holds the name of the CPUFamily that the firmware will be built for. The
        /// CPUFamily defines the general architecture, it also is used to identify
        /// the toolchain to use.
        /// </summary>
        [Required]
        public string CPU { get; set; }

        /// <summary>
        /// This item list holds all the available toolchains, it is populated from the Toolchain
        /// XML file.
        /// </summary>
        [Required]
        public ITaskItem[] Toolchains { get; set; }

        /// <summary>
        /// This property returns the final solution
        /// toolchain (the final filename of the toolchain tool).
        /// </summary>
        [Output]
        public string DiscoveredToolchain { get; private set; }

        /// <summary>
        /// This property represents all the known paths defined
        /// for this toolchain, are used by the build system if the toolchain is not
        /// available in the PATH variable.
        /// </summary>
        [Output]
        public string[] ToolChainPaths { get; private set; }

        /// <summary>
        /// This is the main method, it executes the auto detection
        /// algorithm to pick the right toolchain from the item list.
        /// </summary>
        public override bool Execute()
        {
            // FindToolchain fills this together with its result. It stays null only when the
            // result is empty, and the check below stops that case before FindToolchainPath would
            // use the item.
            ITaskItem toolchain_meta = null;
            DiscoveredToolchain = FindToolchain(Toolchains, CPU, out toolchain_meta);

            if(String.IsNullOrEmpty(DiscoveredToolchain))
                throw new Exception("Toolchain could not be automatically determined from available rules.");

            ToolChainPaths = FindToolchainPath(toolchain_meta);

            return true;
        }

        /// <summary>
        /// Overload for callers that only need the Identity and not the matched item.
        /// </summary>
        public static string FindToolchain(ITaskItem[] Tools, string cpu_name)
        {
            ITaskItem tool_meta;
            return FindToolchain(Tools, cpu_name, out tool_meta);
        }

        public static string FindToolchain(ITaskItem[] Tools, string cpu_name, out ITaskItem tool_meta)
        {
            // Only the CPU name is lowercased, and metadata entries are compared as written. CPU
            // "STM32F407" becomes "stm32f407" and matches an entry "stm32f4", but an entry
            // "STM32F4" never matches.
            cpu_name = cpu_name.ToLower();
            tool_meta = null;
            foreach(ITaskItem Tool in Tools)
            {
                // Newlines are removed and entries trimmed so the list can span several indented
                // lines in the XML. Empty entries are dropped because every string starts with "",
                // so an empty entry would match any CPU.
                string[] tool_supported_cpus = Tool.GetMetadata("SupportedCPUFamilies")
                                                   .Replace(Environment.NewLine, "")
                                                   .Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Items are tried in list order, and then entries in metadata order. Where
                // prefixes overlap, such as "stm32" before "stm32f4", the earlier one wins.
                foreach(string supported_cpu in tool_supported_cpus)
                {
                    if(cpu_name.StartsWith(supported_cpu))
                    {
                        tool_meta = Tool;
                        return Tool.GetMetadata("Identity");
                    }
                }
            }

            // If we could not determine the toolchain, fail!
            return String.Empty;
        }

        public static string[] FindToolchainPath(ITaskItem tool)
        {
            // Split on ';' with empty entries dropped. Unlike SupportedCPUFamilies, newlines are
            // not removed here.
            return tool.GetMetadata("KnownPaths").Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
