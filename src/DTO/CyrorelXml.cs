/*
 * Defines the root order document as written by XmlSerializer: ids, dates, the ordering user,
 * addresses, money totals, item, form and payment arrays, site fields, and the checkout payment
 * method. Nested DTOs from the other files fill its elements, so the full order XML is this type
 * plus everything it references. The money fields are non-nullable decimals, so they are always
 * written.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// XmlRoot names the document element OrderInfo in a fixed namespace. IsNullable false means a
    /// null root is not written as an xsi:nil element.
    /// </summary>
    [XmlRoot("OrderInfo", Namespace = "http://w2p.ellalix.com/", IsNullable = false)]
    public class CyrorelXml
    {
        
        [XmlElement(Order = 0)]
        public Guid OrderID { get; set; }

        [XmlElement(Order = 1)]
        public Int32 OrderNumber { get; set; }

        [XmlElement(Order = 2)]
        public DateTime OrderDate { get; set; }

        [XmlElement(Order = 3)]
        public CyrorelUser OrderedBy { get; set; }

        /// <summary>
        /// Written as base64 text. The explicit base64Binary DataType matches what XmlSerializer
        /// already uses for byte arrays.
        /// </summary>
        [XmlElement(DataType = "base64Binary", Order = 4)]
        public byte[] Password { get; set; }

        [XmlElement(Order = 5)]
        public String PONumber { get; set; }

        [XmlElement(Order = 6)]
        public CyrorelAddress BillTo { get; set; }

        [XmlElement(Order = 7)]
        public Boolean HasMultipleShipTos { get; set; }

        [XmlElement(Order = 8)]
        public CyrorelAddress  OrderShipTo { get; set; }
        
        [XmlElement(Order = 9)]
        public Decimal Subtotal { get; set; }

        [XmlElement(Order = 10)]
        public Decimal SubTotalNoMarkup { get; set; }

        [XmlElement(Order = 11)]
        public Decimal Tax1 { get; set; }

        [XmlElement(Order = 12)]
        public Decimal Tax2 { get; set; }

        [XmlElement(Order = 13)]
        public Decimal Tax3 { get; set; }

        [XmlElement(Order = 14)]
        public decimal Shipping { get; set; }

        [XmlElement(Order = 15)]
        public Decimal VAT { get; set; }
                
        [XmlElement(Order = 16)]
        public Decimal PromoDiscount { get; set; }

        [XmlElement(Order = 17)]
        public String PromoCode { get; set; }

        [XmlElement(Order = 18)]
        public String PromoText { get; set; }

        [XmlElement(Order = 19)]
        public decimal Total { get; set; }
        
        /// <summary>
        /// XmlIgnore overrides the XmlElement, so Location is never written or read and Order 20
        /// produces no element. OrderItems directly follows Total.
        /// </summary>
        [XmlElement(Order = 20)]
        [XmlIgnore]
        public CyrorelLocation Location { get; set; }

        /// <summary>
        /// Each array becomes a wrapper element named after its property, and a null array omits
        /// the wrapper.
        /// </summary>
        [XmlArray(Order = 21)]
        public CyrorelOrderItem[] OrderItems { get; set; }

        [XmlArray(Order = 22)]
        public CyrorelFilledForm[] Forms { get; set; }
                
        [XmlElement(Order = 23)]
        public String SiteDomain { get; set; }

        [XmlElement(Order = 24)]
        public Guid SiteID { get; set; }

        [XmlElement(Order = 25)]
        public Boolean IsPayComplete { get; set; }

        [XmlArray(Order = 26)]
        public CyrorelPaymentData[] Payments { get; set; }

        [XmlElement(Order = 27)]
        public DateTime? RequestShipDate { get; set; }

        [XmlElement(Order = 28)]
        public String SiteMIsID { get; set; }

        [XmlElement(Order = 29)]
        public String TaxID { get; set; }

        [XmlElement(Order = 30)]
        public Boolean IsOpenTerms { get; set; }
        
        [XmlElement(Order = 31)]
        public Guid CheckoutPaymentMethodID { get; set; }

        /// <summary>
        /// Order jumps from 31 to 33. Because XmlSerializer only sorts, CheckoutPaymentMethodName
        /// directly follows CheckoutPaymentMethodID.
        /// </summary>
        [XmlElement(Order = 33)]
        public String CheckoutPaymentMethodName { get; set; }

        [XmlElement(Order = 34)]
        public String CheckoutPaymentSubscriberMethodName { get; set; }
        
        [XmlElement(Order = 35)]
        public Boolean IsOrderEdited { get; set; }
        
        [XmlElement(Order = 36)]
        public String Notes { get; set; }

        [XmlElement(Order = 37)]
        public String SiteCulture { get; set; }
    }
}
