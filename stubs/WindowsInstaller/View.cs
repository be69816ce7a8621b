// Stand-in for Windows Installer's managed API (WixToolset.Dtf.WindowsInstaller): View, a query
// over the package's tables, run by SQLite as written (backquoted names, '?' parameters, ORDER BY).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace WixToolset.Dtf.WindowsInstaller
{
    public class View : IDisposable, IEnumerable<Record>
    {
        private static readonly Regex TablePattern = new Regex(@"\bFROM\s+`?(\w+)`?", RegexOptions.IgnoreCase);

        private readonly Database database;
        private readonly string sql;
        private List<Record> rows = new List<Record>();
        private IList<string> columns = new string[0];

        internal View(Database database, string sql)
        {
            this.database = database;
            this.sql = sql;
        }

        private string TableName => TablePattern.Match(sql).Groups[1].Value;

        public void Execute() => Execute(null);

        public void Execute(Record parameters)
        {
            rows = new List<Record>();
            using (var command = database.CreateCommand(sql, parameters == null ? new object[0] : Enumerable.Range(1, parameters.FieldCount).Select(i => parameters[i]).ToArray()))
            using (var reader = command.ExecuteReader())
            {
                columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                while (reader.Read())
                {
                    var record = new Record(reader.FieldCount) { ColumnNames = columns };
                    for (var i = 0; i < reader.FieldCount; i++)
                        record[i + 1] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    record.Original = Enumerable.Range(1, reader.FieldCount).Select(i => record[i]).ToArray();
                    rows.Add(record);
                }
            }
        }

        /// <summary>Deletes the table row the record was read from.</summary>
        public void Delete(Record record)
        {
            var condition = string.Join(" AND ", columns.Select(c => $"`{c}` IS ?"));
            database.Execute($"DELETE FROM `{TableName}` WHERE rowid IN (SELECT rowid FROM `{TableName}` WHERE {condition} LIMIT 1)", record.Original);
        }

        /// <summary>Inserts the record's fields into the view's columns, in their order.</summary>
        public void InsertTemporary(Record record)
        {
            var values = Enumerable.Range(1, columns.Count).Select(i => i <= record.FieldCount ? record[i] : null).ToArray();
            // The row is stored in the table for good in this stub, whereas Windows Installer's
            // temporary rows are never saved to the package.
            database.Execute($"INSERT INTO `{TableName}` ({string.Join(", ", columns.Select(c => $"`{c}`"))}) VALUES ({string.Join(", ", columns.Select(c => "?"))})", values);
        }

        public IEnumerator<Record> GetEnumerator() => rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() => rows.Clear();
    }
}
