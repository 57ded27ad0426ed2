/*
 * Describes an order item for reading: ids, product and shipping details, a decimal quantity,
 * pricing parameters, shipments, approvals, edoc info and money fields, with no logic of its own.
 * Approval holds the request and decision data for one approval. PricingParameters carries
 * quantities and string key/value pairs, and its XML layout is fixed by explicit Order numbers.
 */
using Ellalix.Cyrorel.Tools.AWI.Entities;
using System;
using System.Collections.Generic;


namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class OrderInfoItem
    {
        public Guid OrderID { get; set; }
        public Guid ItemId { get; set; }
        public Guid ProductId { get; set; }

        /// <summary>
        /// ShippingType is a separate string, not derived from ShippingMethod or ShipTo.
        /// </summary>
        public ShippingMethod ShippingMethod { get; set; }
        public String ProductName { get; set; }
        public String ItemName { get; set; }
        public Address ShipTo { get; set; }
        /// <summary>
        /// Decimal here while CyrorelOrderItem uses Int32; converting between the two can drop
        /// fractions.
        /// </summary>
        public Decimal Quantity { get; set; }
        public String Notes { get; set; }
        public Int32 Seq { get; set; }
        public PricingParameters PricingParameters { get; set; }
        public String PrintersPartNumber { get; set; }
        public String PublicPartNumber { get; set; }
        /// <summary>
        /// Decimal here while CyrorelOrderItem uses Int32 for this count.
        /// </summary>
        public Decimal TotalItems { get; set; }
        /// <summary>
        /// Total, Price, Tax and Shipping are stored separately and nothing here sums them. The
        /// last three are nullable, while Total always has a value.
        /// </summary>
        public Decimal Total { get; set; }
        /// <summary>
        /// Nullable here, while CyrorelOrderItem always carries a date.
        /// </summary>
        public DateTime? RequestedDelivery { get; set; }
        public List<ShipmentOrderItem> Shipments { get; set; }
        public String Status { get; set; }
        public Decimal? Price { get; set; }
        public DateTime? ProjectedShipDate { get; set; }
        public String OptionsText { get; set; }
        public String ShippingType { get; set; }
        public ItemFiles Files { get; set; }
        public WorkflowStageMeaning StatusMeaning { get; set; }
        public Boolean IsApprovedWithModifications { get; set; }
        public Boolean IsApproved { get; set; }
        public Boolean IsPaid { get; set; }
        public Boolean IsDenied { get; set; }
        public String ProductUrl { get; set; }
        public String CultureCode { get; set; }
        public IList<Approval> Approvals { get; set; }
        public EdocInfo EDocInfo { get; set; }

        public Decimal? Tax { get; set; }
        public Decimal? Shipping { get; set; }
    }
    [Serializable]
    public class Approval
    {
        public Guid ApprovalId { get; set; }
        public DateTime Requested { get; set; }
        /// <summary>
        /// This is nullable, unlike Requested, so a record can exist without a decision time.
        /// </summary>
        public DateTime? Decided { get; set; }
        public Guid RequestorId { get; set; }
        /// <summary>
        /// Approver holds only an id and ApproverUser holds the user object; nothing here keeps the
        /// two in agreement.
        /// </summary>
        public Guid? Approver { get; set; }
        public Guid? ApprovalRuleId { get; set; }
        public Guid? OrderItemId { get; set; }

        public ApprovalDecision Decision { get; set; }
        public UserInfo ApproverUser { get; set; }
    }
    [Serializable]
    public class PricingParameters
    {
        /// <summary>
        /// XmlElement on an array writes each quantity as its own repeated Quantities element with
        /// no wrapper, unlike the XmlArray members below.
        /// </summary>
        [System.Xml.Serialization.XmlElement(Order=0)]
        public Decimal[] Quantities { get; set; }
        /// <summary>
        /// ProductId and KitParameters are XmlIgnore, so they come back at their defaults after an
        /// XML round trip.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Guid ProductId { get; set; }
        /// <summary>
        /// ElementName renames the wrapper element to Option, not the entries inside it.
        /// </summary>
        [System.Xml.Serialization.XmlArray(Order=1,ElementName="Option")]
        public List<PricingParameterOption<String,String>> Options { get; set; }
        [System.Xml.Serialization.XmlArray(Order = 2, ElementName = "Attributes")]
        public List<PricingParameterOption<String, String>> Attributes { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public List<PricingParameters> KitParameters { get; set; }
        [System.Xml.Serialization.XmlElement(Order=3)]
        public bool NotValid { get; set; }

        /// <summary>
        /// A typed key/value pair. XmlSerializer needs the public parameterless constructor to
        /// create instances when reading; the two-argument constructor just sets both members.
        /// </summary>
        [Serializable]
        public class PricingParameterOption<K, V>
        {
            
            public K Key { get; set; }
            public V Value { get; set; }
            public PricingParameterOption()
            {

            }
            public PricingParameterOption(K key, V value)
            {
                this.Key = key;
                this.Value = value;
            }
        }
    }
}
