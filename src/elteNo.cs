/*
 * Declares an exception that only passes its message to the base class, and a holder of three
 * strings filled by the full constructor or later through setters.
 */
using System;

namespace elteNo
{
    internal class InvalidArgumentsException : Exception
    {
        public InvalidArgumentsException(String message) : base(message)
        {

        }
    }

    class TargetInformation
    {
        public String Name { get; set; }
        public String Variant { get; set; }
        public String Platform { get; set; }

        /// <summary>
        /// Leaves all three properties null until they are set.
        /// </summary>
        public TargetInformation()
        {
            
        }

        public TargetInformation(String name, String variant, String platform)
        {
            Name = name;
            Variant = variant;
            Platform = platform;
        }


    }
}
