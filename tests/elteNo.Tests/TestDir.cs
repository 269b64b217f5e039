/*
 * Shared test helpers: a fresh temporary folder for one test (lower case: the mock and stub tasks
 * hand the tools lower-cased paths), and an MSBuild item with metadata.
 */
using System;
using System.IO;
using Microsoft.Build.Utilities;

namespace elteNo.Tests
{
    public static class TestDir
    {
        public static string Create()
        {
            string dir = Path.Combine(Path.GetTempPath(), "elteno-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Item("pc", "Variant", "Debug", ...): metadata as name, value pairs.
        public static TaskItem Item(string identity, params string[] metadata)
        {
            TaskItem item = new TaskItem(identity);
            for (int i = 0; i < metadata.Length; i += 2)
                item.SetMetadata(metadata[i], metadata[i + 1]);
            return item;
        }
    }
}
