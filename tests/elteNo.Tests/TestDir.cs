/*
 * A fresh temporary folder for one test.
 */
using System;
using System.IO;

namespace elteNo.Tests
{
    public static class TestDir
    {
        public static string Create()
        {
            string dir = Path.Combine(Path.GetTempPath(), "elteNo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
