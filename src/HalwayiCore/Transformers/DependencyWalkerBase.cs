/*
 * Decides from a compiler's dependency file whether an object file is up to date: it is when the
 * object and the dependency file exist and every file named there exists and is not newer than the
 * object. Relative names are taken from the dependency file's folder (where the compiler ran).
 */
using System;
using System.Collections.Generic;
using System.IO;
using SystemWrapper.IO;

namespace HalwayiCore.Transformers
{
    public abstract class DependencyWalkerBase
    {
        protected FileWrap file;

        protected DependencyWalkerBase(FileWrap file)
        {
            this.file = file;
        }

        public bool IsOutputFileUptoDate(string dependency_file, string output_file)
        {
            if (file.Exists(dependency_file) == false || file.Exists(output_file) == false)
                return false;

            DateTime output_time = file.GetLastWriteTime(output_file);
            string folder = Path.GetDirectoryName(dependency_file);
            foreach (string dependency in ParseDependencies(file.ReadAllText(dependency_file)))
            {
                string path = Path.Combine(folder, dependency);
                if (file.Exists(path) == false || file.GetLastWriteTime(path) > output_time)
                    return false;
            }
            return true;
        }

        // The files named in a dependency file's text.
        protected abstract IEnumerable<string> ParseDependencies(string content);
    }
}
