/*
 * Internal exception type that carries only a message string.
 */
using System;

namespace elteNo.Utils
{
    internal class InvalidArgumentsException : Exception 
    {
        public InvalidArgumentsException(string message) : base(message) { }
    }
}
