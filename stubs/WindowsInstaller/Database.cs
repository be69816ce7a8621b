// Stand-in for Windows Installer's managed API (WixToolset.Dtf.WindowsInstaller): Database, the
// installer package's tables, kept in an SQLite database through Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;

namespace WixToolset.Dtf.WindowsInstaller
{
    public class Database : IDisposable
    {
        private readonly SqliteConnection connection;

        /// <summary>Opens or creates the package database at the path (":memory:" keeps it in memory).</summary>
        public Database(string path)
        {
            connection = new SqliteConnection("Data Source=" + path);
            connection.Open();
            Tables = new TableCollection(this);
        }

        public TableCollection Tables { get; }

        public View OpenView(string sql) => new View(this, sql);

        /// <summary>
        /// Any table present counts as persistent in this stub; Windows Installer answers false for
        /// a table that holds only temporary rows.
        /// </summary>
        public bool IsTablePersistent(string table) => Tables[table] != null;

        /// <summary>Runs SQL that returns no rows; '?' marks take the parameters in order.</summary>
        public void Execute(string sql, params object[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
                command.ExecuteNonQuery();
        }

        internal SqliteCommand CreateCommand(string sql, object[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var value in parameters)
                command.Parameters.Add(new SqliteParameter { Value = value ?? DBNull.Value });
            return command;
        }

        internal IList<string> GetColumns(string table)
        {
            var columns = new List<string>();
            using (var command = CreateCommand("PRAGMA table_info(`" + table.Replace("`", "") + "`)", new object[0]))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    columns.Add(reader.GetString(1));
            return columns;
        }

        public void Dispose() => connection.Dispose();

        public sealed class TableCollection
        {
            private readonly Database database;

            internal TableCollection(Database database) { this.database = database; }

            /// <summary>The table of that name, or null when the package has none.</summary>
            public TableInfo this[string table]
            {
                get
                {
                    var columns = database.GetColumns(table);
                    return columns.Count == 0 ? null : new TableInfo(table, columns);
                }
            }

            public IEnumerable<string> Names
            {
                get
                {
                    using (var command = database.CreateCommand("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", new object[0]))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            yield return reader.GetString(0);
                }
            }
        }
    }

    public sealed class TableInfo
    {
        internal TableInfo(string name, IList<string> columns)
        {
            Name = name;
            SqlSelectString = $"SELECT {string.Join(", ", columns.Select(c => $"`{c}`"))} FROM `{name}`";
        }

        public string Name { get; }

        public string SqlSelectString { get; }
    }
}
