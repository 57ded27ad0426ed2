/*
 * Plain message object holding identifiers and numbers for an order and one of its items.
 */
namespace Ellalix.Cyrorel.Tools.AWI.Communication.SignalR
{
    using System;

    public class OrderItemFilesGeneratedMessage
    {
        /// <summary>
        /// Id and EventName have private setters, so outside code can read them but never assign
        /// them.
        /// </summary>
        public Guid Id { get; private set; }

        public string EventName { get; private set; }

        public Guid OrderId { get; set; }

        public Guid OrderItemId { get; set; }

        public int OrderNumber { get; set; }

        public int OrderItemSeq { get; set; }

        public OrderItemFilesGeneratedMessage()
        {
        }
    }
}
