// Stand-in for the maker's CS.Net helper library (the real one can't be had): path and folder
// helpers that the deployment code calls.
using System.Collections.Generic;
using System.Linq;

namespace System.IO
{
    public static class _Path
    {
        public static string Combine(params string[] paths)
        {
            return Path.Combine(paths);
        }

        /// <summary>Drops the paths that name the same place as one before them.</summary>
        public static IEnumerable<string> DistinctPaths(this IEnumerable<string> paths)
        {
            return paths.Distinct(new PathComparer());
        }
    }

    /// <summary>Compares paths by the place they name, however they are written.</summary>
    public class PathComparer : IEqualityComparer<string>
    {
        public static bool IsEquivalent(string path1, string path2)
        {
            return !String.IsNullOrWhiteSpace(path1) && !String.IsNullOrWhiteSpace(path2)
                && String.Equals(Normalize(path1), Normalize(path2), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string path)
        {
            path = path.Trim().Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            try
            {
                path = Path.GetFullPath(path);
            }
            catch { }
            return path.Length > 1 ? path.TrimEnd(Path.DirectorySeparatorChar) : path;
        }

        public bool Equals(string path1, string path2)
        {
            return IsEquivalent(path1, path2) || (path1 == null && path2 == null);
        }

        public int GetHashCode(string path)
        {
            return String.IsNullOrWhiteSpace(path) ? 0 : Normalize(path).ToUpperInvariant().GetHashCode();
        }
    }

    public class Folder
    {
        public Folder(string path)
        {
            FullName = Path.GetFullPath(path);
        }

        public string FullName { get; protected set; }

        /// <summary>
        /// Copies this folder, with everything in it, into destination\&lt;folder name&gt; and
        /// returns the copy.
        /// </summary>
        public Folder CopyTo(string destination)
        {
            var target = Path.Combine(destination, Path.GetFileName(FullName.TrimEnd(Path.DirectorySeparatorChar)));
            Directory.CreateDirectory(target);
            foreach (var directory in Directory.GetDirectories(FullName, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(target, directory.Substring(FullName.Length + 1)));
            }
            foreach (var file in Directory.GetFiles(FullName, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, Path.Combine(target, file.Substring(FullName.Length + 1)), true);
            }
            return new Folder(target);
        }

        /// <summary>The matching files, or none when the folder is missing or can't be read.</summary>
        public static string[] GetFilesSafe(string folder, string pattern, SearchOption searchOption)
        {
            try
            {
                return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern, searchOption) : new string[0];
            }
            catch
            {
                return new string[0];
            }
        }
    }
}
