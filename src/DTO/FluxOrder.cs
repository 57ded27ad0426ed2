/*
 * Defines data carriers for order processing, in three groups. Address and EdocInfo hold customer
 * and document data; EdocInfo keeps its GUIDs as strings for XML and exposes typed Guid views.
 * ItemFiles groups an item's file URLs by role, can strip query strings from them, and reports on
 * them as a whole. The class rooted at the XML element "order" heads a tree of order, item, price,
 * address and delivery classes that ToXml turns into an indented XML string through XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;


namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable()]
    public class Address
    {
        /// <summary>
        /// Default Address is stored with this value set to null.
        /// Other Addresses will have a guid value.
        /// </summary>
        public Guid? UserId { get; set; }

        public Guid AddressId { get; set; }

        public String Business { get; set; }

        public String FirstName { get; set; }

        public String LastName { get; set; }

        public String Title { get; set; }

        public String Address1 { get; set; }

        public String Address2 { get; set; }

        public String Address3 { get; set; }

        public String City { get; set; }

        public String StateProvince { get; set; }

        /// <summary>
        /// ZIP / Postalcode
        /// </summary>
        public String Postal { get; set; }

        public String Country { get; set; }

        /// <summary>
        /// Phone 1
        /// </summary>
        public String Phone { get; set; }

        public String Fax { get; set; }

        public String Email { get; set; }

        public Guid? DefaultShipMethod { get; set; }
    }

    /// <summary>
    /// Serializes under the root element eDocInfo. Code and session GUIDs live in the string
    /// members _edocCode and _edocSession, which are what XML reads and writes; EdocCode and
    /// EdocSession are XmlIgnore views over them, so each value appears once in the XML.
    /// </summary>
    [Serializable()]
    [XmlRoot("eDocInfo")]
    public class EdocInfo
    {
        /// <summary>
        /// A public field, not a property, but XmlSerializer still reads and writes it as the
        /// edocCode element.
        /// </summary>
        [XmlElement("edocCode")]
        public String _edocCode;

        [XmlElement("edocSession")]
        public String _edocSession { get; set; }

        /// <summary>
        /// Creating both lists here means a new instance, and one read from XML with no list
        /// elements, never has them null.
        /// </summary>
        public EdocInfo()
        {
            this.PreviewImages = new System.Collections.Generic.List<string>();
            this.ProductionFiles = new System.Collections.Generic.List<string>();
        }

        [XmlIgnore]
        public System.Guid EdocCode
        {
            // Null or empty text gives Guid.Empty; any other text goes through Guid.Parse, which
            // throws FormatException if it is not a GUID.
            get
            {
                if (!string.IsNullOrEmpty(_edocCode))
                    return System.Guid.Parse(_edocCode);
                return System.Guid.Empty;
            }
            // Stores the default hyphenated 36-character form, which the getter parses back to the
            // same Guid.
            set { _edocCode = value.ToString(); }
        }

        [XmlElement("edocPassword")]
        public string EdocPassword { get; set; }

        [XmlIgnore]
        public System.Guid EdocSession
        {
            get
            {
                if (!string.IsNullOrEmpty(_edocSession))
                    return System.Guid.Parse(_edocSession);
                return System.Guid.Empty;
            }
            set { _edocSession = value.ToString(); }
        }

        [XmlElement("downloaded")]
        public bool? Downloaded { get; set; }

        /// <summary>
        /// Written as a previewImages element that wraps one string element per entry.
        /// </summary>
        [XmlArray("previewImages")]
        public System.Collections.Generic.List<string> PreviewImages { get; set; }

        [XmlElement("productionFileProvider")]
        public string ProductionFileProvider { get; set; }

        [XmlArray("productionFiles")]
        public System.Collections.Generic.List<string> ProductionFiles { get; set; }

        [XmlElement("vdpFile")]
        public string VDPFile { get; set; }

        /// <summary>
        /// A missing element leaves this at 0.
        /// </summary>
        [XmlElement("vdpRecordCount")]
        public int VDPRecordCount { get; set; }

        [XmlElement("edocError")]
        public string EdocError { get; set; }

    }

    public class ControlFileParameters
    {
        /// <summary>
        /// If TRUE use Order.{Seq Number of Column} If FALSE SeriseNumber
        /// </summary>
        public bool UserOrderNumberItemSeqAsID { get; set; }
    }

    public class FileHash
    {
        public string Hash { get; set; }

        public string Message { get; set; }
    }

    public class FileHashInfo
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// Each array holds file URLs of one role for an order item; any of them may be null.
    /// </summary>
    [Serializable()]
    public class ItemFiles
    {
        public string[] Assets { get; set; }

        public string[] AssetsExternal { get; set; }

        public string[] AssetsLocal { get; set; }

        public string[] ProductionFiles { get; set; }

        public string[] ProductionPreviews { get; set; }

        public string[] ProductionProofs { get; set; }

        public string[] Uploads { get; set; }

        public string[] Other { get; set; }

        public string[] UploadPreviews { get; set; }

        /// <summary>
        /// Each non-null array is replaced by a new one in which every URL is cut at its first '?'.
        /// For example, "files/a.pdf?v=2" becomes "files/a.pdf", and a URL without '?' is kept as
        /// it is. Null arrays stay null, and AssetsExternal is not processed here.
        /// </summary>
        public void CleanURL()
        {
            if (Assets != null)
            {
                Assets = Assets.Select(url => url.Split('?')[0]).ToArray();
            }

            if (AssetsLocal != null)
            {
                AssetsLocal = AssetsLocal.Select(url => url.Split('?')[0]).ToArray();
            }

            if (ProductionFiles != null)
            {
                ProductionFiles = ProductionFiles.Select(url => url.Split('?')[0]).ToArray();
            }
            if (ProductionPreviews != null)
            {
                ProductionPreviews = ProductionPreviews.Select(url => url.Split('?')[0]).ToArray();
            }
            if (ProductionProofs != null)
            {
                ProductionProofs = ProductionProofs.Select(url => url.Split('?')[0]).ToArray();
            }
            if (Uploads != null)
            {
                Uploads = Uploads.Select(url => url.Split('?')[0]).ToArray();
            }
            if (Other != null)
            {
                Other = Other.Select(url => url.Split('?')[0]).ToArray();
            }
            if (UploadPreviews != null)
            {
                UploadPreviews = UploadPreviews.Select(url => url.Split('?')[0]).ToArray();
            }
        }

        /// <summary>
        /// Builds a new array on each read by concatenating the nine arrays in declaration order,
        /// with duplicates kept.
        /// </summary>
        public string[] AllFiles
        {
            get
            {
                var files = new List<string>();
                files.AddRange(Assets);
                files.AddRange(AssetsExternal);
                files.AddRange(AssetsLocal);
                files.AddRange(ProductionFiles);
                files.AddRange(ProductionPreviews);
                files.AddRange(ProductionProofs);
                files.AddRange(Uploads);
                files.AddRange(Other);
                files.AddRange(UploadPreviews);

                return files.ToArray();
            }
        }

        public bool HasFiles
        {
            get
            {
                // Only assets, production files, production previews and uploads count; proofs,
                // other files and upload previews do not. A missing list counts as empty.
                return Assets?.Count() > 0 || ProductionFiles?.Count() > 0 || ProductionPreviews?.Count() > 0 || Uploads?.Count() > 0;
            }
        }
    }
    #region Minolta Flux XML

    /// <summary>
    /// Root of the order control file; XmlSerializer writes it as the element "order".
    /// </summary>
    [XmlRoot("order")]
    public class MinoltaFluxControlFile
    {

        public OrderInformation OrderInformation { get; set; }

        /// <summary>
        /// Items are wrapped in an OrderItems element, and each is named OrderItem through the
        /// XmlType on its class.
        /// </summary>
        [XmlArray("OrderItems")]
        public System.Collections.Generic.List<OrderItemFlux> OrderItems { get; set; }

        /// <summary>
        /// Returns the serialized control file as a string, built in memory rather than written to
        /// disk.
        /// </summary>
        public string ToXml()
        {
            // Tab indentation and CRLF line endings; NewLineHandling.Replace also turns line
            // breaks inside text values into CRLF.
            var settings = new System.Xml.XmlWriterSettings() { Indent = true, IndentChars = "\t", NewLineChars = "\r\n", NewLineHandling = System.Xml.NewLineHandling.Replace };
            byte[] bytes = null;
            // UTF-8 without a byte-order mark, so the decoded string does not start with a BOM
            // character.
            var encoding = new System.Text.UTF8Encoding(false);
            using (var ms = new System.IO.MemoryStream())
            {
                var writer = System.Xml.XmlWriter.Create(new System.IO.StreamWriter(ms, encoding), settings);

                var serializer = new XmlSerializer(typeof(MinoltaFluxControlFile));
                serializer.Serialize(writer, this);


                // Copies the whole stream from its start and then decodes it with the same
                // encoding used to write it.
                bytes = new byte[ms.Length];
                ms.Position = 0;
                ms.Read(bytes, 0, bytes.Length);
            }
            return encoding.GetString(bytes);
        }
    }

    public class OrderInformation
    {
        public string Prefix { get; set; }

        public string OrderId { get; set; }

        /// <summary>
        /// Written in XML Schema dateTime form by XmlSerializer.
        /// </summary>
        public System.DateTime CreationDate { get; set; }

        public string SubmitterNote { get; set; }

        public string ProjectName { get; set; }


        public Delivery Delivery { get; set; }

        public Price Price { get; set; }

        public Addresses Addresses { get; set; }

    }

    /// <summary>
    /// XmlType renames the element to OrderItem wherever this class appears in a list.
    /// </summary>
    [XmlType(TypeName = "OrderItem")]
    public class OrderItemFlux
    {

        public string Id { get; set; }

        public string Title { get; set; }

        public ItemPrice Price { get; set; }

        public string SubmitterNote { get; set; }

        public int Quantity { get; set; }

        public DocumentFlux Document { get; set; }

    }

    public class ItemPrice
    {
        public decimal Copy { get; set; }

        public decimal Auxiliary { get; set; }

        public decimal Sum { get; set; }

        public decimal Vat { get; set; }

        public int Copies { get; set; }
    }

    public class DocumentFlux
    {
        public ProductFlux Product { get; set; }

        /// <summary>
        /// Wrapper element PageSources with one PageSource child per entry; the constructor makes
        /// the list non-null.
        /// </summary>
        [XmlArray("PageSources")]
        public System.Collections.Generic.List<PageSource> PageSources { get; set; }

        public DocumentFlux()
        {
            PageSources = new System.Collections.Generic.List<PageSource>();
        }
    }

    public class ProductFlux
    {
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Has no XmlArray, so the wrapper takes the property name Services, and each child is
        /// named Service through the XmlType on ServiceFlux.
        /// </summary>
        public System.Collections.Generic.List<ServiceFlux> Services { get; set; }
    }

    [XmlType(TypeName = "PageSource")]
    public class PageSource
    {
        public string FileName { get; set; }

        public string OriginalFileName { get; set; }
    }


    [XmlType(TypeName = "Service")]
    public class ServiceFlux
    {
        public string Name { get; set; }

        /// <summary>
        /// Written as an ID attribute on the Service element, not as a child element.
        /// </summary>
        [XmlAttribute()]
        public string ID { get; set; }

        public System.Collections.Generic.List<Option> Options { get; set; }

        /// <summary>
        /// Starts the options list empty so Options is never null on a new instance.
        /// </summary>
        public ServiceFlux()
        {
            Options = new System.Collections.Generic.List<Option>();
        }
    }

    [XmlType(TypeName = "Option")]
    public class Option
    {
        /// <summary>
        /// Written as an ID attribute on each Option element.
        /// </summary>
        [XmlAttribute()]
        public string ID { get; set; }

        public string Name { get; set; }
    }

    public class PageSize
    {
        public string Name { get; set; }

        public decimal Width { get; set; }

        public decimal Height { get; set; }
    }

    /// <summary>
    /// Groups the three address roles. Each role is written under its property name, so the
    /// Delivery element here holds a DeliveryAddress, not the Delivery class used in
    /// OrderInformation.
    /// </summary>
    public class Addresses
    {
        public Submitter Submitter { get; set; }

        public Billing Billing { get; set; }

        public DeliveryAddress Delivery { get; set; }
    }

    public class AddressFlux
    {
        public string Name { get; set; }

        public string ShortName { get; set; }

        public string Organisation { get; set; }

        public string Street { get; set; }

        public string PostalCode { get; set; }

        public string City { get; set; }

        public string Region { get; set; }

        public string State { get; set; }

        public string Tel1 { get; set; }

        public string Tel2 { get; set; }

        public string TelFax { get; set; }

        public string Email { get; set; }

        public string Project { get; set; }

        public string ProjectNumber { get; set; }

        public string Custom1 { get; set; }

        public string Custom2 { get; set; }

        public string Custom3 { get; set; }
    }

    /// <summary>
    /// These empty subclasses carry the AddressFlux fields unchanged and differ only in type.
    /// </summary>
    public class Submitter : AddressFlux
    {
    }

    public class Billing : AddressFlux
    {
    }

    public class DeliveryAddress : AddressFlux
    {
    }

    public class Price
    {
        public decimal SubTotal { get; set; }

        public decimal Delivery { get; set; }

        public decimal TotalNet { get; set; }

        public decimal Total { get; set; }

        /// <summary>
        /// Nullable, so a price can leave the delivery VAT unset instead of giving 0.
        /// </summary>
        public decimal? DeliveryVat { get; set; }

        /// <summary>
        ///  ISO 4217 Three Letter Code
        /// </summary>
        public string Currency { get; set; }
    }

    public class Delivery
    {

        public string Id { get; set; }

        public string Name { get; set; }

        public System.DateTime Date { get; set; }

        public string Note { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Gives nested markup such as &lt;Days
        /// Type="BusinessDay"&gt;&lt;Days&gt;3&lt;/Days&gt;&lt;/Days&gt;, with the count as a child
        /// element and the day kind as an attribute.
        /// </summary>
        [XmlElement("Days")]
        public DaysFlux Days { get; set; }

    }

    public class DaysFlux
    {
        public int Days { get; set; }

        /// <summary>
        /// BusinessDay = 'BusinessDay'
        /// CalendarDay = 'CalendarDay'
        /// </summary>
        [XmlAttribute()]
        public string Type { get; set; }
    }
    #endregion
}
