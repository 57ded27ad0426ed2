using System;

namespace Ellalix.Cyrorel.Tools.AWI.Communication.SignalR
{
    /// <summary>
    /// Represents an incoming SignalR message
    /// </summary>
    public class SignalModel<T>
    {
        /// <summary>
        /// Wraps every hub payload; the Type argument selects which data shape the JSON in Data is
        /// deserialized into.
        /// </summary>
        public string Type { get; set; }
        public DateTime Timestamp { get; set; }
        public T Data { get; set; }
    }
}
