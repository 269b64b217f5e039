using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace elteNo
{
    using System;
    using System.Collections.Generic;

    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;

    using SystemWrapper.IO;

    using elteNo.Utils;

    using HalwayiCore;
    using System.Linq;

    public class TargetParserTask : Microsoft.Build.Utilities.Task
    {
        #region Inputs - Build Properties

        /// <summary>
        /// Gets or sets the target IDs.
        /// </summary>
        public ITaskItem[] Targets { get; set; }

        /// <summary>
        /// Gets or sets the variant IDs.
        /// </summary>
        public ITaskItem[] Variants { get; set; }

        /// <summary>
        /// Gets or sets the platform IDs.
        /// </summary>
        public ITaskItem[] Platforms { get; set; }

        #endregion

        #region Inputs - Plugin Specific

        /// <summary>
        /// Gets or sets the platform name token.
        /// </summary>
        [Required]
        public string PlatformNameToken { get; set; }

        /// <summary>
        /// Gets or sets the known tool chain.
        /// </summary>
        [Required]
        public ITaskItem[] KnownToolChains { get; set; }

        /// <summary>
        /// Gets or sets the default ghost timeout period.
        /// </summary>
        [Required]
        public string DefaultGhostTimeoutPeriod { get; set; }

        /// <summary>
        /// Gets or sets the default simulator timeout period.
        /// </summary>
        [Required]
        public string DefaultSimulatorTimeoutPeriod { get; set; }

        /// <summary>
        /// Gets or sets the ghost toolchain.
        /// </summary>
        public string GhostToolchain { get; set; }

        #endregion

        #region Outputs

        /// <summary>
        /// Gets the parsed targets.
        /// </summary>
        [Output]
        public ITaskItem[] ParsedTargets { get; set; }

        #endregion

        /// <summary>
        /// When overridden in a derived class, executes the task.
        /// </summary>
        /// <returns>
        /// true if the task successfully executed; otherwise, false.
        /// </returns>
        public override bool Execute()
        {
            try
            {
                KeyValidator.Validate();

                try
                {
                    TargetParser parser = new TargetParser(this.Targets, this.Variants, this.Platforms, this.KnownToolChains, this.PlatformNameToken, this.DefaultGhostTimeoutPeriod, this.DefaultSimulatorTimeoutPeriod, this.GhostToolchain);
                    System.Collections.Generic.List<Microsoft.Build.Utilities.TaskItem> result = parser.ParseTargets();

                    if (result == null)
                        return false;
                    
                    this.ParsedTargets = result.ToArray();

                    return true;
                }
                catch (TaskErrorException ex)
                {
                    this.LogError(ex.Message);
                    return false;
                }
            }
            catch(Exception e)
            {
                this.Log.LogErrorFromException(e);
                return false;
            }
        }
    
        /// <summary>
        /// Log Error to Visual Studio Console
        /// </summary>
        /// <param name="error_message">Message to log</param>
        protected void LogError(string error_message)
        {
            Log.LogError(error_message);
        }
    }
}
