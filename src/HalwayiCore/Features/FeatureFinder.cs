/*
 * Finds the features under code roots. Folder convention: a folder holding a file named
 * source_name is a feature named by its path under the root; its ready feature file is that
 * file with the feature extension. Naming convention: a file matching a one-'*' pattern
 * ("*_feature.c") is a feature named by its folder under the root and the '*' part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HalwayiCore.Utils;
using SystemWrapper.IO;

namespace HalwayiCore.Features
{
    public class FeatureFinder
    {
        private readonly PathWrap path;
        private readonly FileWrap file;
        private readonly DirectoryWrap directory;
        private readonly FileGlobber file_globber;
        private readonly PathGlobber path_globber;
        private readonly FeatureMetaScriptParser script_parser = new FeatureMetaScriptParser(new MetaScriptParser());

        public FeatureFinder(PathWrap path, FileWrap file, DirectoryWrap directory, FileGlobber file_globber, PathGlobber path_globber)
        {
            this.path = path;
            this.file = file;
            this.directory = directory;
            this.file_globber = file_globber;
            this.path_globber = path_globber;
        }

        public List<Feature> FindByFolderConvention(IEnumerable<string> roots, string source_name, string extension, IEnumerable<string> ignore)
        {
            List<Feature> features = new List<Feature>();
            foreach (string given_root in roots)
            {
                string root = full_path(given_root);
                foreach (string meta_file in find_files(root, source_name, ignore))
                    features.Add(create_feature(name_under(root, Path.GetDirectoryName(meta_file)), root, meta_file, Path.ChangeExtension(meta_file, extension)));
            }
            return features;
        }

        // roots may be null (no roots).
        public List<Feature> FindByNamingConvention(IEnumerable<string> roots, string pattern, IEnumerable<string> ignore)
        {
            List<Feature> features = new List<Feature>();
            string head = pattern.Substring(0, pattern.IndexOf('*'));
            string tail = pattern.Substring(pattern.IndexOf('*') + 1);

            foreach (string given_root in roots ?? new string[0])
            {
                string root = full_path(given_root);
                foreach (string meta_file in find_files(root, pattern, ignore))
                {
                    string file_name = Path.GetFileName(meta_file);
                    string star = file_name.Substring(head.Length, file_name.Length - head.Length - tail.Length);
                    string folder = name_under(root, Path.GetDirectoryName(meta_file));
                    features.Add(create_feature(folder.Length == 0 ? star : folder + "/" + star, root, meta_file, null));
                }
            }
            return features;
        }

        // The roots lying inside another given root: searched from there, their features would
        // come twice under other names.
        public List<string> GetAListOfPathsToIgnore(IEnumerable<string> roots)
        {
            List<string> full = roots.Select(full_path).Distinct().ToList();
            return full.Where(root => full.Any(other => is_inside(root, other))).ToList();
        }

        public static Feature FindFeature(List<Feature> features, string name)
        {
            return features.Find(f => String.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // The files under root matching glob, but for those under an ignored path inside root.
        private IEnumerable<string> find_files(string root, string glob, IEnumerable<string> ignore)
        {
            List<string> ignored = ignore.Select(full_path).Where(p => is_inside(p, root)).ToList();
            return file_globber.ResolveFiles(path_globber.GetAllFiles(root), glob, root, true)
                .Where(f => !ignored.Any(p => is_inside(f, p)));
        }

        private Feature create_feature(string name, string root, string meta_file, string feature_file)
        {
            return new Feature
            {
                Name = name,
                RootDir = root,
                Directory = Path.GetDirectoryName(meta_file),
                MetaFile = meta_file,
                FeatureFile = feature_file,
                IsMetaFilePresent = script_parser.ParseScripts(file.ReadAllText(meta_file), meta_file).Count > 0,
                IsFeatureFilePresent = feature_file != null && file.Exists(feature_file)
            };
        }

        private static string name_under(string root, string folder)
        {
            string relative = Path.GetRelativePath(root, folder);
            return relative == "." ? String.Empty : relative.Replace(Path.DirectorySeparatorChar, '/');
        }

        private string full_path(string folder)
        {
            return path.GetFullPath(folder).TrimEnd('/', '\\');
        }

        // inner lies strictly inside outer.
        private static bool is_inside(string inner, string outer)
        {
            return inner.StartsWith(outer + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
