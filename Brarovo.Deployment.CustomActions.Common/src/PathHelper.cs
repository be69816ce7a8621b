/*
 * Normalizes the separator at the end of a path string: one method strips every trailing
 * separator, the other appends one if none is there.
 */
using System;
using System.IO;
using System.Linq;

namespace Brarovo.Deployment.CustomActions.Common
{
    internal static class PathHelper
    {
        /// <summary>
        /// Holds both separator kinds, so a trailing "/" and "\" both count on Windows.
        /// </summary>
        private static readonly char[] PathSeparators = new[]
                                                        {
                                                            Path.DirectorySeparatorChar,
                                                            Path.AltDirectorySeparatorChar
                                                        };

        /// <summary>
        /// Removes separators from the end of the path only, e.g. "\dir\" becomes "\dir".
        /// </summary>
        public static string TrimTrailingPathSeparator(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            // TrimEnd strips repeated separators too, so "dir\/" becomes "dir", and a path made
            // only of separators becomes empty.
            return path.TrimEnd(PathSeparators);
        }

        public static string EnsureTrailingPathSeparator(this string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            // An empty path is returned unchanged, and an existing alternate separator is kept as
            // it is.
            if (path.Length <= 0 || PathSeparators.Contains(path.Last()))
                return path;
            return path + Path.DirectorySeparatorChar;
        }
    }
}
