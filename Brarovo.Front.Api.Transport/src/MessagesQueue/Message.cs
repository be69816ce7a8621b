/*
 * Queued outgoing message mapped by LINQ to SQL to the "Message" table. Route and ReplyTo are
 * stored under the column names "name" and "queue". The creation time is stored as a Unix-time
 * number, while callers work with CreatedAtDateTime.
 */
using System;
using System.Data.Linq.Mapping;
using braratroTransport.SyncService.Contracts.Front;
using braratroTransport.Utils;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    [Table(Name = "Message")]
    public sealed class Message
    {
        [Column(IsPrimaryKey = true)]
        public Guid Id { get; set; }

        /// <summary>
        /// UpdateCheck.Never keeps this ntext column out of the concurrency comparison that LINQ to
        /// SQL adds to updates and deletes.
        /// </summary>
        [Column(CanBeNull = false, DbType = "ntext", UpdateCheck = UpdateCheck.Never, Name = "name")]
        public string Route { get; set; }

        [Column(CanBeNull = false)]
        public long CreatedAt
        {
            // The mapped value is derived from CreatedAtDateTime, and on load the setter rebuilds
            // the DateTime, so the two stay in step. The constructor sets the time in UTC.
            get { return CreatedAtDateTime.ToUnixTime(); }
            set { CreatedAtDateTime = value.ToDateTime(); }
        }

        [Obsolete("Нужен только для мапинга в базу.")]
        public Message()
        {
        }

        public DateTime CreatedAtDateTime { get; private set; }

        /// <summary>
        /// Not a column, so its value is lost when the message is read back from the database.
        /// </summary>
        public bool IsTemporary { get; set; }

        [Column(CanBeNull = false)]
        public Guid CorrelationId { get; set; }

        [Column(CanBeNull = false, Name = "queue")]
        public string ReplyTo { get; set; }

        [Column(DbType = "ntext", UpdateCheck = UpdateCheck.Never)]
        public string Data { get; private set; }

        [Column]
        public int? Expiration { get; set; }

        [Column]
        public int? RevisionEntityType { get; set; }

        public Message(string data, string route, Guid correlationId, FrontSyncEntityType? revisionEntityType = null,
            string replyTo = "")
        {
            // Each message gets a new Id, so building the same payload twice makes two rows.
            Id = Guid.NewGuid();
            CreatedAtDateTime = DateTime.UtcNow;
            Data = data;
            Route = route;
            CorrelationId = correlationId;
            // Stored as the enum's int value; null when no revision type is given.
            RevisionEntityType = (int?)revisionEntityType;
            ReplyTo = replyTo;
        }

        public override string ToString()
        {
            return $"Id: {Id}, CorrelationId: {CorrelationId}, Route: {Route}";
        }
    }
}
