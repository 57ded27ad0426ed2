/*
 * Data part of a PaymentReceived message, filled by Json.NET through the public setters. Of its
 * properties, CyrorelSignalRClient forwards only OrderNumber to subscribers through
 * OnOrderSignalReceived.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.Communication.SignalR
{
    /// <summary>
    /// Used to deserialize the data portion of SignalR messages
    /// </summary>
    public class PaymentReceivedSignalData
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public DateTime Date { get; set; }
        public string PaymentInfo { get; set; }
        public string Method { get; set; }
        public decimal Amount { get; set; }
        public Guid UserId { get; set; }
        public string UserLogin { get; set; }
        public Guid SiteId { get; set; }
        public string SiteName { get; set; }
        public string PrimaryDomain { get; set; }
    }
}
