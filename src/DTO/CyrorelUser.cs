/*
 * Holds a user's account, contact, notification, pricing, approval, tax and profile data as it is
 * exchanged in order XML, where CyrorelXml.OrderedBy carries it. Members are written strictly by
 * Order, and a member added without an Order makes XmlSerializer reject the type. It nests other
 * DTOs: a location carrying address fields, a Boss of the same type, and a profile attribute
 * array.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// The XML type name is OrderInfoItem, not CyrorelUser; that name, not the class name, is what
    /// schemas and type lookups see.
    /// </summary>
    [Serializable]
    [XmlType(TypeName = "OrderInfoItem")]
    public class CyrorelUser
    {

        [XmlElement(Order = 0)]
        public short UserType { get; set; }

        [XmlElement(Order = 1)]
        public Guid UserID { get; set; }

        [XmlElement(Order = 2)]
        public String Email { get; set; }

        [XmlElement(Order = 3)]
        public String Login { get; set; }

        /// <summary>
        /// XmlSerializer writes a byte array as base64 text. A null array leaves the element out.
        /// </summary>
        [XmlElement(Order = 4)]
        public byte[] Password { get; set; }

        [XmlElement(Order = 5)]
        public Boolean IsActive { get; set; }

        [XmlElement(Order = 6)]
        public String FirstName { get; set; }

        [XmlElement(Order = 7)]
        public String LastName { get; set; }
        
        [XmlElement(Order = 8)]
        public String Title { get; set; }
        
        [XmlElement(Order = 9)]
        public String MisId { get; set; }
        
        [XmlElement(Order = 10)]
        public Boolean ReceiveNotifications { get; set; }

        [XmlElement(Order = 11)]
        public Boolean ReceiveAllNotifications { get; set; }

        [XmlElement(Order = 12)]
        public String TZ { get; set; }

        [XmlElement(Order = 13)]
        public String Culture { get; set; }

        /// <summary>
        /// Order skips 14. Gaps are allowed because XmlSerializer only sorts by Order, so Phone
        /// directly follows Culture.
        /// </summary>
        [XmlElement(Order = 15)]
        public String Phone { get; set; }

        [XmlElement(Order = 16)]
        public String Fax { get; set; }

        [XmlElement(Order = 17)]
        public Boolean CanViewPricing { get; set; }

        [XmlElement(Order = 18)]
        public Boolean IsTaxExempt { get; set; }

        [XmlElement(Order = 19)]
        public Boolean IsApproved { get; set; }

        [XmlElement(Order = 20)]
        public Boolean IsShared { get; set; }

        [XmlElement(Order = 21)]
        public String DefaultPONumber { get; set; }

        [XmlElement(Order = 22)]
        public String Department { get; set; }

        [XmlElement(Order = 23)]
        public Boolean ShouldPrefillCheckout { get; set; }

        /// <summary>
        /// A user of the same type nested one level deeper, written as a full Boss element that can
        /// hold its own Boss in turn. XmlSerializer does not track references, so the chain must
        /// end in null; one that loops back to an earlier user cannot be written.
        /// </summary>
        [XmlElement(Order = 24)]
        public CyrorelUser Boss { get; set; }

        [XmlElement(Order = 25)]
        public String BossName { get; set; }

        /// <summary>
        /// These are nullable, so a user can exist with no approval plan or group. Unlike the
        /// Boolean flags, these values can be absent.
        /// </summary>
        [XmlElement(Order = 26)]
        public Guid? ApprovalPlanID { get; set; }

        [XmlElement(Order = 27)]
        public Guid? ApprovalGroupID { get; set; }

        /// <summary>
        /// Holds a CyrorelLocation, so the element carries the address fields plus the location
        /// fields.
        /// </summary>
        [XmlElement(Order = 28)]
        public CyrorelLocation UserLocationAddress { get; set; }

        /// <summary>
        /// These dates are nullable, so a user with no login or order yet can carry no value
        /// instead of a default date.
        /// </summary>
        [XmlElement(Order = 29)]
        public DateTime? CreatedDate { get; set; }

        [XmlElement(Order = 30)]
        public DateTime? LastLoginDate { get; set; }

        [XmlElement(Order = 31)]
        public DateTime? LastOrder { get; set; }

        [XmlElement(Order = 32)]
        public String TaxID { get; set; }

        [XmlElement(Order = 33)]
        public Boolean CaptureTaxID { get; set; }

        [XmlElement(Order = 34)]
        public String SiteTaxID { get; set; }

        [XmlElement(Order = 35)]
        public String UserTaxID { get; set; }

        [XmlElement(Order = 36)]
        public Int32 CapturePurchaseOrder { get; set; }

        [XmlElement(Order = 37)]
        public Boolean IsGuestUser { get; set; }

        [XmlElement(Order = 38)]
        public String Website { get; set; }

        [XmlElement(Order = 39)]
        public Boolean IsImpersonatedUser { get; set; }

        /// <summary>
        /// Items are written inside a ProfileAttributes wrapper using the element name
        /// CyrorelUserProfileAttributes.
        /// </summary>
        [XmlArray(Order = 40)]
        public CyrorelUserProfileAttributes[] ProfileAttributes { get; set; }
    }
}
