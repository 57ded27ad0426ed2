/*
 * Data part of an OrderPlaced message, filled by Json.NET through the public setters. Of its
 * properties, CyrorelSignalRClient forwards only OrderNumber to subscribers.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.Communication.SignalR
{
    /// <summary>
    /// Used to deserialize the data portion of SignalR messages
    /// </summary>
    public class OrderPlacedSignalData
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public DateTime OrderDate { get; set; }
        public string Notes { get; set; }
        public decimal Total { get; set; }
        public Guid UserId { get; set; }
        public string UserLogin { get; set; }
        public Guid SiteId { get; set; }
        public string SiteName { get; set; }
        public string PrimaryDomain { get; set; }
    }
}
