/*
 * Links a product to one attribute value and exposes the attribute's name from the attached
 * SubscriberAttribute.
 */
using System;


namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class ProductAttributeItem
    {
        public Guid ProductId { get; set; }
        public String AttributeValue { get; set; }
        public Guid AttributeId { get; set; }

        /// <summary>
        /// Returns an empty string rather than throwing when SubscriberAttribute is null.
        /// </summary>
        public string AttributeName => SubscriberAttribute == null ? "" : SubscriberAttribute.AttributeName;
        public SubscriberAttribute SubscriberAttribute { get; set; }

    }
}
