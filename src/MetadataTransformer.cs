/*
 * Static helpers that carry included-file records through MSBuild items and read options out of
 * their metadata. Each IncludedFile maps to a TaskItem whose spec is the file name, with metadata
 * "Raw" for the raw line and "RawMetadata" for the option text. The reverse conversion reads those
 * back and parses the options again. The lookup helpers parse "RawMetadata" with a shared
 * OptionParser and match option keys ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Framework;
using HalwayiCore.Code.Types;
using HalwayiCore.Parsers;

namespace elteNo
{
    internal static class MetadataTransformer
    {

        #region Private

        /// <summary>
        /// Created once by the static constructor and reused by every option lookup below.
        /// </summary>
        private static OptionParser OptionParser { get; set; }
        static MetadataTransformer()
        {
            OptionParser = new OptionParser();
        }

        #endregion

        public static Microsoft.Build.Utilities.TaskItem[] IncludedFilesToItems(IncludedFile[] files)
        {
            List<Microsoft.Build.Utilities.TaskItem> list = new List<Microsoft.Build.Utilities.TaskItem>();

            foreach (var file in files)
            {
                var item = new Microsoft.Build.Utilities.TaskItem(file.Name);
                item.SetMetadata("Raw", file.RawLine);
                item.SetMetadata("RawMetadata", file.Metadata);
 
                list.Add(item);
            }

            return list.ToArray();
        }
        
        public static IncludedFile[] IncludedFilesFromItems(ITaskItem[] items)
        {
            List<IncludedFile> list = new List<IncludedFile>();
            foreach (var item in items)
            {
                var metadata = item.GetMetadata("RawMetadata");
                // Identity is MSBuild's metadata for the item spec, so a round trip restores the
                // file name; the options are parsed with a fresh parser, not the shared one.
                list.Add(new IncludedFile(item.GetMetadata("Identity"), item.GetMetadata("Raw"), metadata,new HalwayiCore.Parsers.OptionParser().ParseOptions(metadata)));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Null or empty text gives an empty array without calling the parser.
        /// </summary>
        public static Option[] GetOptionsFromRawString(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return new Option[0];
            else
                return OptionParser.ParseOptions(raw);
        }
        
        public static Option[] GetOptionsFromItem(ITaskItem item)
        {
            var raw = item.GetMetadata("RawMetadata");
            return GetOptionsFromRawString(raw);
        }

        public static Option[] GetOptionsFromItems(ITaskItem[] items)
        {
            List<Option> list = new List<Option>();
            foreach (var item in items)
                list.AddRange(GetOptionsFromItem(item));
            return list.ToArray();
        }

        /// <summary>
        /// Collects the values of each option whose key equals key, ignoring case, in item order
        /// and then option order. E.g. options a=[1,2] and A=[3] with key "a" give [1,2,3].
        /// </summary>
        public static List<string> GetAllValuesFromItems(ITaskItem[] items, string key)
        {
            var options = GetOptionsFromItems(items);

            var values = new List<string>();

            foreach (var option in options)
            {
                if (option.Key.ToLower() == key.ToLower())
                    values.AddRange(option.Values);
            }

            return values;
        }

        /// <summary>
        /// Scans every option without stopping early; the result is true if any key matches,
        /// ignoring case, and false for an empty array.
        /// </summary>
        public static bool ContainsSwitchOrKey(Option[] options, string key_or_switch)
        {
            key_or_switch = key_or_switch.ToLower();
            bool found = false;
            foreach (var option in options)
               if (option.Key.ToLower() == key_or_switch)
                   found = true;

            return found;
        }

        public static bool ContainsSwitchOrKey(ITaskItem item, string key_or_switch)
        {
            var options = GetOptionsFromItem(item);
            return ContainsSwitchOrKey(options, key_or_switch);
        }

        /// <summary>
        /// Reads the file record's own metadata text, so it works without converting the file to a
        /// task item first.
        /// </summary>
        public static bool ContainsSwitchOrKey(IncludedFile file, string key_or_switch)
        {
            var options = GetOptionsFromRawString(file.Metadata);
            return ContainsSwitchOrKey(options, key_or_switch);
        }

        public static string[] GetAllValuesForKey(Option[] options, string key)
        {
            key = key.ToLower();
            List<string> ret = new List<string>();

            foreach (var option in options)
                if (option.Key.ToLower() == key.ToLower())
                    ret.AddRange(option.Values);

            return ret.ToArray();
        }

        public static string[] GetAllValuesForKey(ITaskItem item, string key)
        {
            var options = GetOptionsFromItem(item);
            return GetAllValuesForKey(options, key);
        }
    }
}
