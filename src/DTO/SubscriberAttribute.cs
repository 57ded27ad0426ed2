/*
 * Holds one attribute's id, its name and a flag saying whether it affects pricing.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class SubscriberAttribute
    {
        public string AttributeName { get; set; }
        public bool AffectsPricing { get; set; }
        public Guid AttributeId { get; set; }
    }
}
