/*
 * Declares an exception type with an optional message, and an MSBuild task that turns a directive
 * string and an include path list into command-line argument strings through BuildUtils and
 * exposes them as outputs.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using HalwayiCore.ToolchainConfiguration;
using elteNo.Utils;

namespace elteNo.Toolchains
{
    public class ToolExecutionException: Exception
    {
        public ToolExecutionException()
        {
        }

        public ToolExecutionException(String message)
            : base(message)
        {                        
        }
    }
    
    public class BuildInlinePropertiesGenTask : Task
    {        
        [Required]
        public String[] Paths { get; set; }

        [Required]
        public String Directives { get; set; }

        [Output]
        public String ProcessedDirectives { get; set; }

        [Output]
        public String ProcessedPaths { get; set; }
                     
        public override bool Execute()
        {
            // Both outputs are set before Execute returns, so later targets can read them even
            // when Directives or Paths yield nothing.
            ProcessedDirectives = BuildUtils.CreatePreprocessorDirectiveArgs(Directives);            
            ProcessedPaths = BuildUtils.CreateIncludePathsArgs(Paths);
            //execute never fails because VS does not support guaranteed output for outputs 
            //that do not exist at compile time yet.
            return true;
        }
    }
}
