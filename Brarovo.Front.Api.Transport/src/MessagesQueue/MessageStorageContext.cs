/*
 * LINQ to SQL context over a SQL Server CE file that stores queued messages. Every read, schema
 * update and submit runs inside a guard that watches for the database-too-big error. On that error
 * the database is deleted and recreated, losing stored messages, and DatabaseRecreatedException is
 * thrown. Other SQL CE errors propagate unchanged. Messages are staged with ScheduleNewMessage and
 * written by SubmitChanges.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.SqlServerCe;
using System.Linq;
using Brarovo.Front.Api.Transport.Infrastructure;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    public sealed class MessageStorageContext : DataContext
    {
        /// <summary>
        /// Native SQL CE error number checked for when the file exceeds its maximum size.
        /// </summary>
        private const int DbTooBigErrorCode = 25104;

        public MessageStorageContext(IDbConnection dbConnection) : base(dbConnection)
        {
        }

        public Table<Message> Messages => GetTable<Message>();

        public IEnumerable<Message> LoadAllNotSentMessages()
        {
            return RunWithDbSizeCheck(() =>
            {
                // ToArray runs the query inside the guard; a deferred query would execute after
                // the guard returned and escape the size check. Oldest messages come first.
                return (from request in Messages
                        orderby request.CreatedAt
                        select request).ToArray();
            });
        }

        public void ScheduleNewMessage(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            // Only staged here; the row is written at the next SubmitChanges.
            Messages.InsertOnSubmit(message);
        }

        public void CreateDbIfNeeded()
        {
            if (DatabaseExists())
            {
                return;
            }
            CreateDatabase();
        }

        public void UpdateDbIfNeed() => RunWithDbSizeCheck(UpdateDbWithoutCheck);

        public override void SubmitChanges(ConflictMode failureMode)
        {
            RunWithDbSizeCheck(() => base.SubmitChanges(failureMode));
        }

        private void UpdateDbWithoutCheck()
        {
            // A "Sent" column, or a missing Expiration or RevisionEntityType column, marks an
            // older schema, which is replaced by a fresh database.
            var needRecreateDb = CheckColumnExists<Message>("Sent");
            var isFixesRevisionsMigrated = CheckColumnExists<Message>("Expiration") &&
                                           CheckColumnExists<Message>("RevisionEntityType");
            if (needRecreateDb || !isFixesRevisionsMigrated)
            {
                //В версии 4.3.x одномоментно прошла замена базы, можем удалить базу и создать её заново без потерь данных.
                if (!DatabaseExists())
                {
                    return;
                }
                DeleteDatabase();
                CreateDatabase();
            }
        }

        private bool CheckColumnExists<T>(string columnName)
        {
            var sqlStatement =
                "SELECT 1 as IS_EXIST FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = {0} AND COLUMN_NAME = {1}";
            // LINQ to SQL sends the {0} and {1} placeholders as query parameters. The table name
            // is the type name, which matches the "Message" table, and any returned row means the
            // column exists.
            return ExecuteQuery<int>(sqlStatement, typeof(T).Name, columnName).Any();
        }

        private T RunWithDbSizeCheck<T>(Func<T> actionToRun)
        {
            try
            {
                return actionToRun();
            }
            catch (SqlCeException e)
            {
                ProcessDbSize(e);
                // Reached only for other SQL CE errors, because ProcessDbSize throws its own
                // exception for the size error.
                throw;
            }
        }

        private void RunWithDbSizeCheck(Action actionToRun)
        {
            try
            {
                actionToRun();
            }
            catch (SqlCeException e)
            {
                ProcessDbSize(e);
                throw;
            }
        }

        private void ProcessDbSize(SqlCeException e)
        {
            if (e.NativeError != DbTooBigErrorCode)
                return;
            var message =
                $"The database file is larger than the configured maximum database size. Database will be recreated. Reason: {e.Message}.";
            PluginContextEx.Log.Error(message);
            DeleteDatabase();
            CreateDatabase();
            PluginContextEx.Log.Error("Recreate database completed.");
            // Throwing tells the caller that the operation did not complete and that the stored
            // messages are gone.
            throw new DatabaseRecreatedException(message, e);
        }
    }
}
