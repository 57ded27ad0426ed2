/*
 * Data part of an item approval or denial message. Json.NET fills these properties by name,
 * case-insensitively by default, and properties absent from the payload keep their default values.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.Communication.SignalR
{
    /// <summary>
    /// Used to deserialize the data portion of SignalR messages
    /// </summary>
    public class OrderItemApprovalData
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public Guid OrderItemId { get; set; }
        /// <summary>
        /// Passed as the third argument of OnOrderItemSignalReceived, together with OrderNumber.
        /// </summary>
        public int OrderItemSeq { get; set; }
        public Guid ApprovalRuleId { get; set; }
        public string ApprovalRule { get; set; }
        public string Decision { get; set; }
        public Guid ApproverId { get; set; }
        public string ApproverName { get; set; }
        public Guid RequestorId { get; set; }
        public string RequestorName { get; set; }
        public Guid SiteId { get; set; }
        public string SiteName { get; set; }
        public string PrimaryDomain { get; set; }
    }
}
