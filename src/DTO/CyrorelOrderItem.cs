/*
 * Defines the XML shape of an order line: identity, product details, shipping, pricing, files,
 * proofs, shipments, workflow and approval state. Each serialized member has an explicit Order, so
 * XmlSerializer writes elements in that fixed sequence and the member numbering is the XML layout.
 * Pricing comes in two forms. PricingParams holds quantity values and key/value pairs, while
 * PricingOptions holds decimal and text option lists with display settings, plus unit-of-measure
 * lines. UOMEntry is the only type with behavior: it derives its ID by hashing its own fields on
 * every read.
 */
using System;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using System.Linq;
using System.Xml.Serialization;


namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class CyrorelOrderItem
    {

        /// <summary>
        /// XmlSerializer writes elements in ascending Order. Once any member of a type sets Order,
        /// every other serialized member must set it too, or building the serializer throws
        /// InvalidOperationException, so a new property needs its own number.
        /// </summary>
        [XmlElement(Order = 0)]
        public Guid CartId { get; set; }
        [XmlElement(Order = 1)]
        public Guid ItemId { get; set; }
        [XmlElement(Order = 2)]
        public Int32 Seq { get; set; }
        [XmlElement(Order = 3)]
        public String ItemName { get; set; }
        [XmlElement(Order = 4)]
        public String ProductName { get; set; }
        [XmlElement(Order = 5)]
        public String ProductURL { get; set; }
        [XmlElement(Order = 6)]
        public Guid ProductID { get; set; }
        [XmlElement(Order = 7)]
        public String ProductShortDescription { get; set; }
        [XmlElement(Order = 8)]
        public String AcceptanceControl { get; set; }
        [XmlElement(Order = 9)]
        public String AcceptanceLabel { get; set; }
        [XmlElement(Order = 10)]
        public String AcceptanceText { get; set; }
        [XmlElement(Order = 11)]
        public String EdocBuilderApprovalText { get; set; }
        [XmlArray(Order = 12)]
        public String[] ProductImageURLs { get; set; }
        [XmlElement(Order = 13)]
        public String ShipMethod { get; set; }
        [XmlElement(Order = 14)]
        public String ShipMethod_Carrier { get; set; }
        [XmlElement(Order = 15)]
        public String ShipMethod_Code { get; set; }
        [XmlElement(Order = 16)]
        public CyrorelAddress ShipTo { get; set; }
        [XmlElement(Order = 17)]
        public Guid ShipMethodID { get; set; }
        /// <summary>
        /// This is not nullable, so an unset value is written as DateTime.MinValue, whereas
        /// ProjectedDelivery can hold no value.
        /// </summary>
        [XmlElement(Order = 18)]
        public DateTime RequestedDelivery { get; set; }
        [XmlElement(Order = 19)]
        public DateTime? ProjectedDelivery { get; set; }

        /// <summary>
        /// Only whole units fit here, while PricingParams.Quantities and the QuantityOptions values
        /// are decimals.
        /// </summary>
        [XmlElement(Order = 20)]
        public Int32 Quantity { get; set; }
        [XmlElement(Order = 21)]
        public Decimal Price { get; set; }
        /// <summary>
        /// Price and NonMarkupPrice are stored independently; nothing in this class computes one
        /// from the other.
        /// </summary>
        [XmlElement(Order = 22)]
        public Decimal NonMarkupPrice { get; set; }
        [XmlElement(Order = 23)]
        public String OptionsText { get; set; }
        /// <summary>
        /// The property name PricingParms differs from its type name PricingParams, and the XML
        /// element takes the property name.
        /// </summary>
        [XmlElement(Order = 24)]
        public PricingParams PricingParms { get; set; }
        [XmlElement(Order = 25)]
        public PricingOptions PricingOptions { get; set; }
        [XmlElement(Order = 26)]
        public Guid? PricingEngineID { get; set; }
        [XmlElement(Order = 27)]
        public CyrorelOpenFrameProductInfo OpenFrameDataInfo { get; set; }  
        /// <summary>
        /// XmlIgnore makes XmlSerializer skip this property entirely. Its Order value 28 therefore
        /// never appears, and the element sequence goes from 27 straight to 29.
        /// </summary>
        [XmlElement(Order = 28)]
        [XmlIgnore]
        public CyrorelkitComponentinOrderItemInfo KitComponentItemInfo { get; set; }
        [XmlElement(Order = 29)]
        public String Notes { get; set; }
        [XmlElement(Order = 30)]
        public CyrorelVendorData VendorInfo { get; set; }
        [XmlElement(Order = 31)]
        public String PrintersPartNumber { get; set; }
        [XmlElement(Order = 32)]
        public String PublicPartNumber { get; set; }
        [XmlElement(Order = 33)]
        public String BindingJDF { get; set; }
        [XmlElement(Order = 34)]
        public String FinishingJDF { get; set; }
        [XmlElement(Order = 35)]
        public String FoldingJDF { get; set; }
        [XmlElement(Order = 36)]
        public String PackagingJDF { get; set; }
        [XmlArray(Order = 37)]
        public CyrorelOrderFileItems[] OrderItemFiles { get; set; }
        [XmlArray(Order = 38)]
        public CyrorelAsset[] Assets { get; set; }
        [XmlElement(Order = 39)]
        public string EdocEditURL { get; set; }
        [XmlArray(Order = 40)]
        public String[] EDocProofs { get; set; }
        [XmlArray(Order = 41)]
        public CyrorelShipmentInfo[] Shipments { get; set; }
        [XmlElement(Order = 42)]
        public Guid WorkflowID { get; set; }
        [XmlArray(Order = 43)]
        public CyrorelWorkFlowAction[] WorkflowChanges { get; set; }
        [XmlElement(Order = 44)]
        public String EDocInfo { get; set; }
        /// <summary>
        /// The proof and approval flags from here to CanEdit are independent booleans. Nothing here
        /// prevents combinations such as IsApproved and IsDenied both being true.
        /// </summary>
        [XmlElement(Order = 45)]
        public Boolean IsProofApproved { get; set; }
        [XmlElement(Order = 46)]
        public Boolean NeedsProofApproval { get; set; }
        [XmlElement(Order = 47)]
        public Boolean IsApproved { get; set; }
        [XmlElement(Order = 48)]
        public Boolean IsDenied { get; set; }
        [XmlElement(Order = 49)]
        public Boolean NeedsApproval { get; set; }
        [XmlElement(Order = 50)]
        public Boolean CanApprove { get; set; }
        [XmlElement(Order = 51)]
        public Boolean CanEdit { get; set; }
        [XmlElement(Order = 52)]
        public Guid? ApprovalID { get; set; }
        [XmlElement(Order = 53)]
        public String Status { get; set; }
        [XmlElement(Order = 54)]
        public String CustomerStage { get; set; }
        [XmlElement(Order = 55)]
        public DateTime LastStatusdate { get; set; }
        [XmlElement(Order = 56)]
        public String OpenState { get; set; }
        [XmlElement(Order = 57)]
        public CyrorelFilledForm Form { get; set; }
        [XmlElement(Order = 58)]
        public Int32 TotalItems { get; set; }
        [XmlElement(Order = 59)]
        public String ProductMisID { get; set; }
        [XmlElement(Order = 60)]
        public String ProductLocation { get; set; }
        [XmlElement(Order=61)]
        public String MISID { get; set; }
        [XmlElement(Order = 62)]
        public String ProductCategory { get; set; }
        [XmlElement(Order = 63)]
        public Boolean ShowEdocProofInCart { get; set; }
        [XmlElement(Order = 64)]
        public Boolean IsApprovedWithModifications { get; set; }
        [XmlArray(Order = 65)]
        public CyrorelProductAttribute[] ProductAttributes { get; set; }
    }
    /// <summary>
    /// Options and Attributes are DictionaryEntry arrays, whose object-typed Key and Value can hold
    /// any serializable type. XmlArrayItem names each entry Option or Attributes inside a wrapper
    /// named after the property.
    /// </summary>
    public class PricingParams
    {
        [XmlArray(Order=0)]
        public decimal[] Quantities { get; set; }
        [XmlArray(Order = 1)]
        [XmlArrayItem("Option")]
        public System.Collections.DictionaryEntry[] Options { get; set; }
        [XmlArray(Order = 2)]
        [XmlArrayItem("Attributes")]
        public System.Collections.DictionaryEntry[] Attributes { get; set; }
        [XmlElement(Order=3)]
        public bool NotValid { get; set; }
        
    }
    /// <summary>
    /// XmlType renames the type to FilledForm, but as CyrorelOrderItem.Form it still serializes
    /// under the element name Form. Prompts, Responses and ControlType are separate arrays, and
    /// nothing here keeps their lengths equal.
    /// </summary>
    [Serializable]
    [XmlType(TypeName="FilledForm")]
    public class CyrorelFilledForm
    {
        [XmlElement(Order = 0)]
        public Guid FormID { get; set; }
        [XmlElement(Order = 1)]
        public String FormName { get; set; }
        [XmlElement(Order = 2)]
        public String Title { get; set; }
        [XmlArray(Order = 3)]
        public String[] Prompts { get; set; }
        [XmlArray(Order = 4)]
        public String[] Responses { get; set; }
        [XmlArray(Order = 5)]
        public String[] ControlType { get; set; }
    }
    /// <summary>
    /// Groups pricing choices: decimal-valued and text-valued option lists, unit-of-measure lines,
    /// and an AllowDecimal flag that this class stores but does not apply to any quantity.
    /// </summary>
    [Serializable]
    public class PricingOptions
    {
        [XmlElement(Order = 0)]
        public PricingEngineMethod Method { get; set; }
        [XmlArray(Order = 1)]
        public pricingParmOfDecimal[] QuantityOptions { get; set; }
        [XmlArray(Order=2)]
        public UOMEntry[] UOMLines { get; set; }
        [XmlArray(Order = 3)]
        public pricingParmOfString[] OtherOptions { get; set; }
        [XmlElement(Order = 4)]
        public bool AllowDecimal { get; set; }
    }
    /// <summary>
    /// Has the same members and Order numbers as pricingParmOfDecimal, except that Options holds
    /// strings. Neither type follows changes to the other, so the two layouts have to be kept in
    /// step by hand.
    /// </summary>
    [Serializable]
    public class pricingParmOfString
    {
        [XmlElement(Order = 0)]
        public String ID { get; set; }
        [XmlElement(Order = 1)]
        public String Name { get; set; }
        [XmlElement(Order = 2)]
        public Int32 Seq { get; set; }
        [XmlArray(Order = 3)]
        public String[] Options { get; set; }
        [XmlArray(Order = 4)]
        public String[] ImageLinks { get; set; }
        [XmlElement(Order = 5)]
        public Boolean IsHidden { get; set; }
        /// <summary>
        /// IsGrid is a public field rather than a property; XmlSerializer handles both, so it still
        /// serializes at Order 6.
        /// </summary>
        [XmlElement(Order=6)]
        public bool IsGrid;
        [XmlElement(Order = 7)]
        public ControlType ControlType { get; set; }
        [XmlElement(Order = 8)]
        public string Key { get; set; }
        /// <summary>
        /// Settings and ShowOptions are independent arrays; nothing ties ShowOptions entries to
        /// positions in Options.
        /// </summary>
        [XmlArray(Order = 9)]
        public System.Collections.DictionaryEntry[] Settings { get; set; }
        [XmlArray(Order = 10)]
        public bool[] ShowOptions { get; set; }
    }
    [Serializable]
    public class pricingParmOfDecimal
    {
        [XmlElement(Order = 0)]
        public String ID { get; set; }
        [XmlElement(Order = 1)]
        public String Name { get; set; }
        [XmlElement(Order = 2)]
        public Int32 Seq { get; set; }
        [XmlArray(Order = 3)]
        public Decimal[] Options { get; set; }
        [XmlArray(Order = 4)]
        public String[] ImageLinks { get; set; }
        [XmlElement(Order = 5)]
        public Boolean IsHidden { get; set; }
        [XmlElement(Order = 6)]
        public bool IsGrid;
        [XmlElement(Order = 7)]
        public ControlType ControlType { get; set; }
        [XmlElement(Order = 8)]
        public string Key { get; set; }
        [XmlArray(Order = 9)]
        public System.Collections.DictionaryEntry[] Settings { get; set; }
        [XmlArray(Order = 10)]
        public bool[] ShowOptions { get; set; }
    }
    /// <summary>
    /// No member here sets Order. That is allowed because Order is all-or-nothing within each type.
    /// </summary>
    [Serializable]
    public class UOMEntry
    {
        /// <summary>
        /// The value is derived, not stored: XmlIgnore keeps it out of the XML, and each read
        /// recomputes it, so it changes whenever any of the seven fields changes.
        /// </summary>
        [XmlIgnore]
        public string ID 
        { 
            get
            { 
                // Fields are joined with no separator, null strings add nothing, and decimals use
                // the current culture and keep their scale. For example, UOM Box, Amount 100,
                // Weight 2.5, WeightUnit lb, Stock Gloss, Ink K and Cost 10 give
                // Box1002.5lbGlossK10 under a dot-decimal culture. Weight 2.50 would give a
                // different ID, while shifting text between adjacent fields can give the same one.
                var txt =  $"{UOM}{Amount}{Weight}{WeightUnit}{Stock}{Ink}{Cost}"; 
                // A new MD5 instance is created and disposed on every read of ID.
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    // Each of the 16 digest bytes becomes two uppercase hex digits, giving a
                    // 32-character ID.
                    return string.Join(string.Empty, 
                        md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(txt))
                            .Select(x => x.ToString("X2")));
                }
            }
        }

        public String UOM { get; set; }
        public Decimal Amount { get; set; }
        public Decimal Weight { get; set; }
        public String WeightUnit { get; set; }
        public String Stock { get; set; }
        public String Ink { get; set; }
        public Decimal Cost { get; set; }
        
    }
}
