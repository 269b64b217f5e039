/*
 * Exception type that carries only a message string.
 */
using System;

namespace elteNo.Utils
{
    public class TaskErrorException : Exception 
    {
        public TaskErrorException(string message) : base(message) { }
    }
}
