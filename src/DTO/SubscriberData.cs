/*
 * Holds a subscriber's identity, domain, short name, plan and active flag, plus a nullable Version
 * that may be unset; there is no logic.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class SubscriberData
    {
        public Guid SubscriberId { get; set; }
        public string SubscriberName { get; set; }
        public string Domain { get; set; }
        public string ShortName { get; set; }
        public string PlanName { get; set; }
        public bool IsActive { get; set; }
        public int? Version { get; set; }
    }
}
