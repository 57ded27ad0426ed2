/*
 * Records one payment against an order: the amount, date, payment and site payment method ids,
 * free-text info, method names and a sequence number. In an array such as CyrorelXml.Payments,
 * each item is a CyrorelPaymentData element.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class CyrorelPaymentData
    {
        [XmlElement(Order = 0)]
        public Guid ID { get; set; }

        [XmlElement(Order = 1)]
        public Decimal Amount { get; set; }

        [XmlElement(Order = 2)]
        public Guid OrderID { get; set; }

        [XmlElement(Order = 3)]
        public DateTime PaymentDate { get; set; }

        [XmlElement(Order = 4)]
        public Guid PaymentID { get; set; }

        [XmlElement(Order = 5)]
        public String PaymentInfo { get; set; }

        [XmlElement(Order = 6)]
        public Int32 Seq { get; set; }

        [XmlElement(Order = 7)]
        public Guid SitePaymentMethodID { get; set; }

        /// <summary>
        /// Remove is a value type, so it is always written, as false unless it is set.
        /// </summary>
        [XmlElement(Order = 8)]
        public bool Remove { get; set; }

        [XmlElement(Order = 9)]
        public String PaymentMethodName { get; set; }

        [XmlElement(Order = 10)]
        public String PaymentSubscriberMethodName { get; set; }
    }
}
