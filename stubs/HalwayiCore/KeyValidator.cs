/*
 * Stand-in for the licence check of the core library. No key exists and none is made here:
 * Validate always refuses, so the tasks that call it end in this error under MSBuild.
 */
using System;

namespace HalwayiCore
{
    public static class KeyValidator
    {
        public static void Validate()
        {
            throw new UnauthorizedAccessException("No valid licence key: this build of the core library is not licensed.");
        }
    }
}
