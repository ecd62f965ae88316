using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lorsalia.Utilities.Generic
{
    public static class FileUtilities
    {
        /// <summary>
        /// The folder this assembly was loaded from (its code base, not a shadow copy).
        /// </summary>
        public static string CurrentAssemblyDirectory()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
        }

        /// <summary>
        /// The full path of a file beside this assembly; null, or an exception when
        /// throwIfNotFound, when it is not there.
        /// </summary>
        public static string FindInCurrentAssemblyDirectory(string fileName, bool throwIfNotFound)
        {
            string path = Path.Combine(CurrentAssemblyDirectory(), fileName);
            if (File.Exists(path))
            {
                return path;
            }
            if (throwIfNotFound)
            {
                throw new FileNotFoundException($"'{fileName}' is not in '{CurrentAssemblyDirectory()}'", path);
            }
            return null;
        }

        /// <summary>
        /// Deletes the file, and says whether it is gone; a file in use or not ours stays.
        /// </summary>
        public static bool DeleteFileIfPossible(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The executable as it stands, or the first folder of PATH that holds it (also with the
        /// extensions of PATHEXT), or the name unchanged when none does.
        /// </summary>
        public static string FindOnPath(string executable)
        {
            if (File.Exists(executable) || Path.IsPathRooted(executable))
            {
                return executable;
            }
            var extensions = new[] { "" }.Concat((Environment.GetEnvironmentVariable("PATHEXT") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
            return folders.SelectMany(f => extensions.Select(e => Path.Combine(f.Trim('"'), executable + e))).FirstOrDefault(File.Exists) ?? executable;
        }
    }

    public static class DirectoryUtils
    {
        public static void EnsureDirectory(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }

    public static class EnvironmentVariableUtils
    {
        public static string GetSystemEnvironmentVariable(string name, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(name) ?? defaultValue;
        }
    }
}
