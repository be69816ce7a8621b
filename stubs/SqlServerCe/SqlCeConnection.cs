// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite through Mono.Data.Sqlite.
// LINQ to SQL runs in its SQL CE mode when the connection is a SqlCeConnection; it then creates the
// database with SqlCeEngine and reads through SqlCeDataReader. The connection string's
// "Max Database Size" (MB) is enforced, and going past it raises SqlCeException 25104, as SQL CE does.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeException : DbException
    {
        public SqlCeException(string message, int nativeError, Exception inner = null) : base(message, inner)
        {
            NativeError = nativeError;
        }

        public int NativeError { get; }
    }

    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            // Only the Data Source entry of the connection string is read, and the file is created
            // as an SQLite database; SQL CE's engine also applies entries such as Password,
            // Encrypt and Case Sensitive when it creates its database file, and this stub ignores
            // them.
            var path = SqlCeConnection.DataSourceOf(connectionString);
            if (File.Exists(path))
                throw new SqlCeException("The database file already exists: " + path, 25114);
            SqliteConnection.CreateFile(path);
        }

        public void Dispose() { }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        /// <summary>What SQL CE reports when the file would grow past Max Database Size.</summary>
        public const int DatabaseTooBig = 25104;

        private readonly SqliteConnection inner = new SqliteConnection();
        private string connectionString;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal static string DataSourceOf(string connectionString) =>
            new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"] as string;

        internal SqliteConnection Inner => inner;

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value;
                // The inner SQLite connection gets only the data source path, so entries such as
                // Password or Mode have no effect here, whereas SQL CE honours them; Max Database
                // Size is read separately in Open.
                inner.ConnectionString = "Data Source=" + DataSourceOf(value);
            }
        }

        public override string Database => DataSource;
        public override string DataSource => DataSourceOf(connectionString);
        /// <summary>
        /// A fixed string in this stub, whereas SQL CE reports the version of the engine it has
        /// loaded.
        /// </summary>
        public override string ServerVersion => "4.0.8876.1";
        public override ConnectionState State => inner.State;

        public override void Open()
        {
            if (!File.Exists(DataSource))
                throw new SqlCeException("The database file cannot be found: " + DataSource, 25046);
            inner.Open();
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // When the connection string has no Max Database Size this stub sets no limit, unlike
            // SQL CE, which then applies its default of 256 MB.
            if (builder.TryGetValue("Max Database Size", out var maxSize))
            {
                using (var command = inner.CreateCommand())
                {
                    command.CommandText = "PRAGMA page_size";
                    var pageSize = Convert.ToInt64(command.ExecuteScalar());
                    command.CommandText = "PRAGMA max_page_count = " + Convert.ToInt64(maxSize) * 1024 * 1024 / pageSize;
                    command.ExecuteNonQuery();
                }
            }
        }

        public override void Close() => inner.Close();
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new SqlCeTransaction(this, inner.BeginTransaction(isolationLevel));
        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlCeConnection connection;
        private SqlCeTransaction transaction;

        public override string CommandText { get => inner.CommandText; set => inner.CommandText = value; }
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get => inner.UpdatedRowSource; set => inner.UpdatedRowSource = value; }
        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (SqlCeConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set
            {
                transaction = (SqlCeTransaction)value;
                inner.Transaction = transaction?.Inner;
            }
        }

        public override void Cancel() => inner.Cancel();
        public override void Prepare() => inner.Prepare();
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();
        public override int ExecuteNonQuery() => Run(() => inner.ExecuteNonQuery());
        public override object ExecuteScalar() => Run(() => inner.ExecuteScalar());
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Run(() => new SqlCeDataReader(inner.ExecuteReader(behavior)));

        /// <summary>
        /// INFORMATION_SCHEMA.COLUMNS is filled from SQLite's table info before a query reads it;
        /// a full database becomes SqlCeException 25104.
        /// </summary>
        private T Run<T>(Func<T> execute)
        {
            try
            {
                if (CommandText.IndexOf("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) >= 0)
                    FillInformationSchema();
                return execute();
            }
            catch (SqliteException e) when (e.ErrorCode == SQLiteErrorCode.Full)
            {
                throw new SqlCeException("The database file is larger than the configured maximum database size.", SqlCeConnection.DatabaseTooBig, e);
            }
        }

        private void FillInformationSchema()
        {
            using (var command = connection.Inner.CreateCommand())
            {
                command.CommandText = "SELECT count(*) FROM pragma_database_list WHERE name = 'INFORMATION_SCHEMA'";
                if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                {
                    // This table holds only TABLE_NAME and COLUMN_NAME, whereas SQL CE's
                    // INFORMATION_SCHEMA.COLUMNS also has columns such as DATA_TYPE, IS_NULLABLE
                    // and ORDINAL_POSITION, so a query that reads any of those fails here.
                    command.CommandText = "ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA; CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_NAME TEXT, COLUMN_NAME TEXT)";
                    command.ExecuteNonQuery();
                }
                command.CommandText = "DELETE FROM INFORMATION_SCHEMA.COLUMNS; " +
                    "INSERT INTO INFORMATION_SCHEMA.COLUMNS SELECT m.name, p.name FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table'";
                command.ExecuteNonQuery();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; }
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        protected override DbConnection DbConnection => connection;
        public override void Commit() => Inner.Commit();
        public override void Rollback()
        {
            try
            {
                Inner.Rollback();
            }
            catch (SqliteException e) when (e.Message.Contains("no transaction is active"))
            {
                // SQLite has already rolled back after a full database.
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly DbDataReader inner;

        internal SqlCeDataReader(DbDataReader inner)
        {
            this.inner = inner;
        }

        public override object this[int ordinal] => inner[ordinal];
        public override object this[string name] => inner[name];
        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);
        public override System.Collections.IEnumerator GetEnumerator() => inner.GetEnumerator();
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => inner.NextResult();
        public override bool Read() => inner.Read();
        public override void Close() => inner.Close();
    }
}
