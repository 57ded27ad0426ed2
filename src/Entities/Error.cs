/*
 * Records one failure as a SQLite row, with the time, exception message, stack trace and an
 * optional payload.
 */
using System;
using SQLite;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class Error
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public DateTime Date { get; set; }

        public string Message { get; set; }

        public string StackTrace { get; set; }

        public string PayLoad { get; set; }

        public Error()
        {
            // Every constructor runs this first, so Date is always the UTC creation time.
            this.Date = DateTime.UtcNow;
        }

        public Error(Exception ex)
            : this()
        {
            this.Message = ex.Message;
            this.StackTrace = ex.StackTrace;
        }

        /// <summary>
        /// Same as the exception-only overload, and also keeps the payload text.
        /// </summary>
        public Error(Exception ex, string payload)
            : this()
        {
            this.Message = ex.Message;
            this.PayLoad = payload;
            this.StackTrace = ex.StackTrace;
        }
    }
}
