/*
 * Builds in-memory installer databases from SQL scripts, opens sessions over them with preset
 * properties, reads table rows back as sorted strings and creates scratch folders with files. The
 * deployment tests use these to set up a package, run a custom action and check its effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WixToolset.Dtf.WindowsInstaller;

namespace Brarovo.Tests.Deployment
{
    /// <summary>
    /// Builds an installer package in memory and opens sessions over it, as the installer host does.
    /// </summary>
    internal static class InstallerPackage
    {
        /// <summary>
        /// Statements are split on ";\n", so each must end with a semicolon and newline and none
        /// may contain that pair inside. Blank pieces are skipped, so an empty script gives a
        /// database with no tables.
        /// </summary>
        public static Session Open(string sql, IDictionary<string, string> properties = null)
        {
            var database = new Database(":memory:");
            foreach (var statement in sql.Split(new[] { ";\n" }, StringSplitOptions.RemoveEmptyEntries).Where(s => s.Trim().Length > 0))
                database.Execute(statement);
            return new Session(database, properties);
        }

        public static List<string> Rows(this Session session, string table)
        {
            using (var view = session.Database.OpenView(session.Database.Tables[table].SqlSelectString))
            {
                view.Execute();
                // Ordinal sorting keeps the asserted list independent of the order in which the
                // view returns rows.
                return view.Select(r => r.ToString()).OrderBy(s => s, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>
        /// Each file is written with its own relative path as its content, inside a new GUID-named
        /// folder under the temp path.
        /// </summary>
        public static string NewFolder(params string[] files)
        {
            var root = Path.Combine(Path.GetTempPath(), "brarovo-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            foreach (var file in files)
            {
                var path = Path.Combine(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file);
            }
            return root;
        }
    }
}
