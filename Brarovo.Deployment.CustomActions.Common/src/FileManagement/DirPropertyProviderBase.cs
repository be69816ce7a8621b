/*
 * Maps directory paths to installer property names, creating a name once per path and reusing it
 * afterwards. DirProperty normalizes the path and consults a static cache shared by every instance
 * and subclass. Only on a cache miss does it call the subclass's GetNewDirectoryPropertyName,
 * which can build a fresh name through GetNewPropertyName.
 */
using System;
using System.Collections.Generic;
using WixToolset.Dtf.WindowsInstaller;

namespace Brarovo.Deployment.CustomActions.Common.FileManagement
{
    /// <summary>
    /// Base class for directories resolvers.
    /// Actual resolvers must implement <see cref="GetNewDirectoryPropertyName(string)"/>.
    /// </summary>
    internal abstract class DirPropertyProviderBase
    {
        private readonly string namePrefix;

        /// <summary>
        /// The dictionary is keyed case-insensitively, so paths that differ only in letter case
        /// share one property name for the life of the process.
        /// </summary>
        protected static IDictionary<string, string> PropLookupCache { get; } = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        protected DirPropertyProviderBase(Session session, string namePrefix = "_")
        {
            this.namePrefix = namePrefix ?? throw new ArgumentNullException(nameof(namePrefix));
            Session = session ?? throw new ArgumentNullException(nameof(session));
        }

        protected Session Session { get; }

        public string DirProperty(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException(nameof(directory));
            }

            // PathHelper normalizes the path before the lookup, and the normalized form is what
            // becomes the cache key.
            directory = PathHelper.TrimTrailingPathSeparator(directory);

            string result;
            if (!PropLookupCache.TryGetValue(directory, out result))
            {
                // The subclass is asked for a name only on a miss, so each distinct path gets
                // exactly one generated name.
                PropLookupCache[directory] = result = GetNewDirectoryPropertyName(directory);
            }

            return result;
        }

        protected abstract string GetNewDirectoryPropertyName(string directory);

        protected string GetNewPropertyName()
        {
            // The result is the prefix ("_" by default) followed by the 32-character id from
            // GetNewId.
            return namePrefix + GetNewId();
        }

        protected static string GetNewId()
        {
            // The "N" format gives 32 hex digits with no dashes or braces, uppercased here.
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }
}
