/*
 * Builds one JDF intent ticket for a single order item and writes it to a control file. The
 * constructor cleans the item name into a file name, sets the output path and builds the whole
 * ticket at once from order, item, site and product data. Most settings come from item or product
 * attributes named with a jdf_ prefix. The ticket's LayoutElement resource is kept in a field so
 * that ProcessGeneratedFile, ProcessProductAsset and ProcessUploadedFile can later add a FileSpec
 * for each generated file name. ExecutionFinished serializes the ticket and writes it, so a file
 * added after that call is not in the written file.
 */
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Entities.Approval;
using Ellalix.Cyrorel.Tools.AWI.Entities.Order;
using Ellalix.Cyrorel.Tools.AWI.Entities.ProductOptions;
using Ellalix.Cyrorel.Tools.AWI.Entities.UserSiteCust;
using Ellalix.Cyrorel.Tools.AWI.LogAlert;
using Ellalix.Cyrorel.Tools.AWI.Utilities.PathHelper;
using Ellalix.Cyrorel.Tools.AWI.Utilities.XmlCreator;
using FluentJdf.Configuration;
using FluentJdf.LinqToJdf;
using FluentJdf.LinqToJdf.Builder.Jdf;
using Infrastructure.Container.CastleWindsor;
using Newtonsoft.Json.Linq;
using ProofReaderHotFolder.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    /// <summary>
    /// Holds one ticket per instance: the ticket is built in the constructor, added to by the
    /// Process methods, and written once by ExecutionFinished.
    /// </summary>
    public class CanonEFIFieryGenerator : IControlFileGenerator
    {
        /// <summary>
        /// Culture used only to format the Price and FinalCost comments; the currency comes from
        /// the site culture instead.
        /// </summary>
        private CultureInfo _culture = null;
        private readonly double MM_TO_POINTS = 2.83464567;
        private readonly double IN_TO_POINTS = 72.0;
        private OrderInfo _order = null;
        private OrderInfoItem _item = null;
        private ProductData _product = null;
        private Site _site = null;
        /// <summary>
        /// Full path of the control file, set once in the constructor; it always ends in ".JDF"
        /// followed by EXT.
        /// </summary>
        private string _controlFilePath = null;
        private readonly string OCENameSpace = "http://www.oce.com/JDF_Extension/1_00";
        private readonly string jcNamespace = "oce-com-pa-jc";
        /// <summary>
        /// Suffix added to the control file name and removed from generated file names before their
        /// FileSpec URLs are built.
        /// </summary>
        private readonly string EXT = ".tempAWI";

        public bool RenameFiles
        {
            get
            {
                return true;
            }
        }

        public ControlFileType Type
        {
            get
            {
                return ControlFileType.CanonPrismaDirectJDF;
            }
        }

        public string ControlFilePath
        {
            get
            {
                return _controlFilePath;
            }
        }

        /// <summary>
        /// Built once in the constructor and serialized by ExecutionFinished.
        /// </summary>
        private FluentJdf.LinqToJdf.Ticket _jdfTicket;
        /// <summary>
        /// LayoutElement resource of the ticket, set inside CreateJdfTicket; the Process methods
        /// append FileSpec children to it after construction.
        /// </summary>
        private ResourceNodeBuilder _layoutElementNode;

        /// <summary>
        /// The fields must be assigned before CreateJdfTicket runs, because that method reads
        /// _site, _item, _product and _order directly.
        /// </summary>
        public CanonEFIFieryGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, CultureInfo culture, Guid executionID, Site siteinfo)
        {
            _culture = culture;
            _order = order;
            _item = item;
            _product = product;
            _site = siteinfo;

            // A null or empty item name is left as it is and gives a file name ending in "-"
            // before the extension.
            string itemName = item.ItemName;
            if (!string.IsNullOrEmpty(itemName))
            {
                // Line breaks, tabs, quotes, colons and pipes are stripped first; the pass over
                // Path.GetInvalidFileNameChars then removes any other character the file system
                // rejects.
                itemName = itemName.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("\t", string.Empty).Replace("\"", string.Empty)
                    .Replace(":", string.Empty).Replace("|", "");
                char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                itemName = new string(itemName.Where(c => !invalidFileNameChars.Contains(c)).ToArray()).Trim();
            }

            // Example: order 1001, Seq 2, item name "Flyer: A5" gives "1001-2-Flyer
            // A5.JDF.tempAWI" inside the given folder.
            _controlFilePath = Path.Combine(controlFilePath, string.Format("{0}-{1}-{2}.JDF" + EXT, order.OrderNumber, item.Seq, itemName));

            // The whole ticket is built here, so every attribute lookup happens at construction
            // time and later changes to the item are not seen.
            _jdfTicket = CreateJdfTicket();
        }

        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {

        }

        /// <summary>
        /// Keeps letters, digits, spaces, underscores and hyphens, then turns spaces into hyphens.
        /// Example: "Ann's Book: v2" becomes "Anns-Book-v2".
        /// </summary>
        private string ConvertToNMTOKEN(string source)
        {
            // Inside a character class the trailing "-" is a literal hyphen, not a range.
            Regex re = new Regex("[^a-zA-Z0-9 _-]");
            return re.Replace(source, string.Empty).Replace(" ", "-");
        }

        /// <summary>
        /// Returns only the file name part of a URL, after unwrapping a Handler.ashx path parameter
        /// when present.
        /// </summary>
        private string PreventHandlerURL(string url)
        {
            // Fix file may locked by another process error when duplicating files
            if (url.Contains("/Handler.ashx?path="))
            {
                string[] splitedURL = url.Split(new string[] { "/Handler.ashx?path=" }, StringSplitOptions.None);
                url = splitedURL[0] + HttpUtility.UrlDecode(splitedURL[1]);
                url = HttpUtility.UrlPathEncode(url);
            }

            // Uri throws a UriFormatException for a relative or malformed URL; in the example
            // LocalPath is "/files/a.pdf" and the result is "a.pdf".
            Uri uri = new Uri(url);
            return Path.GetFileName(uri.LocalPath);
        }

        /// <summary>
        /// Adds one FileSpec to the LayoutElement for each generated file name; the file and
        /// sourceFiles arguments are not read.
        /// </summary>
        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            // An empty array adds nothing; the ticket keeps only the LayoutElement content added
            // by CreateJdfTicket.
            if (generatedFileNames.Length > 0)
            {
                for (int index = 0; index < generatedFileNames.Length; index++)
                {
                    // Replace removes every ".tempAWI" in the name, not only a trailing one.
                    // Example: "C:\out\art.pdf.tempAWI" becomes "C:\out\art.pdf" and gives the
                    // MimeType "application/pdf".
                    var sourcefile = generatedFileNames[index].Replace(EXT, "");
                    var fileInfo = new FileInfo(sourcefile);

                    // TrimStart removes the dot of the extension; a name with no extension once
                    // ".tempAWI" is removed gives "application/".
                    _layoutElementNode.AddNode(Element.FileSpec).With()
                   .Attribute("MimeType", string.Format("application/" + fileInfo.Extension.TrimStart('.')))
                   .Attribute("URL", fileInfo.FullName);
                }
            }
        }

        /// <summary>
        /// Same FileSpec handling as ProcessGeneratedFile: each generated file name becomes one
        /// FileSpec with a MimeType built from its extension and its full path as URL.
        /// </summary>
        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            if (generatedFileNames.Length > 0)
            {
                for (int index = 0; index < generatedFileNames.Length; index++)
                {
                    var sourcefile = generatedFileNames[index].Replace(EXT, "");
                    var fileInfo = new FileInfo(sourcefile);

                    _layoutElementNode.AddNode(Element.FileSpec).With()
                        .Attribute("MimeType", string.Format("application/" + fileInfo.Extension.TrimStart('.')))
                        .Attribute("URL", fileInfo.FullName);
                }
            }
        }

        /// <summary>
        /// Same FileSpec handling as ProcessGeneratedFile, applied to the files produced from an
        /// uploaded file.
        /// </summary>
        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (generatedFileNames.Length > 0)
            {
                for (int index = 0; index < generatedFileNames.Length; index++)
                {
                    var sourcefile = generatedFileNames[index].Replace(EXT, "");
                    var fileInfo = new FileInfo(sourcefile);

                    _layoutElementNode.AddNode(Element.FileSpec).With()
                    .Attribute("MimeType", string.Format("application/" + fileInfo.Extension.TrimStart('.')))
                    .Attribute("URL", fileInfo.FullName);
                }
            }
        }

        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        {

        }

        /// <summary>
        /// Writes the ticket as it stands at this moment, overwriting any existing file at the
        /// control file path.
        /// </summary>
        public void ExecutionFinished(Guid executionID)
        {
            File.WriteAllText(_controlFilePath, _jdfTicket.ToString());
        }

        /// <summary>
        /// Looks up a setting by key, ignoring case: the item's pricing attributes first, then the
        /// product attributes, then the default.
        /// </summary>
        private string GetItemAttributeValue(string key, string defaultValue = "")
        {
            string result = null;
            // With no pricing attributes the lookup goes straight to the product attributes.
            if (_item.PricingParameters.Attributes != null && _item.PricingParameters.Attributes.Count > 0)
            {
                // Convert.ToString turns a missing match (null) into an empty string, so a missing
                // key and an empty value both fall through to the product.
                result = Convert.ToString(_item.PricingParameters.Attributes.Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Value).FirstOrDefault());
            }

            // An empty pricing value counts as unset, so a product attribute can supply the value.
            if (string.IsNullOrEmpty(result))
            {
                // A product attribute with an empty value is returned as an empty string, not
                // replaced by the default, because only null reaches the ?? below.
                result = _product.Attributes.Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.AttributeValue).FirstOrDefault();
            }

            // Callers pass "" as the default for optional settings and then skip the JDF element
            // when the result is empty.
            return result ?? defaultValue;
        }


        /// <summary>
        /// Builds the full intent ticket: root node and comments, then input resources for
        /// contacts, media, printing, finishing and layout, and one output Component.
        /// </summary>
        private FluentJdf.LinqToJdf.Ticket CreateJdfTicket()
        {
            try
            {
                // The library configuration is reset every time a generator is created, before any
                // ticket is built.
                ConfigurationExtensions.UseCastleWindsor(Infrastructure.Core.Configuration.Settings);
                FluentJdfLibrary.Settings.ResetToDefaults();
            }
            catch (Exception ex)
            {
                // The new exception carries the original message, inner exception text and stack
                // trace in its message; the original exception is not attached as its
                // InnerException.
                throw new Exception(ex.Message + ex.InnerException + ex.StackTrace);
            }

            // The site culture drives only the currency symbol; a culture name that .NET does not
            // know throws here.
            CultureInfo siteCulture = new CultureInfo(_site.Culture);

            // The job name falls back to the product name when the item has no name; it is then
            // reduced to NMTOKEN characters for DescriptiveName.
            string jobName = _item.ItemName;
            if (string.IsNullOrEmpty(jobName))
            {
                jobName = _product.ProductName;
            }

            // The root is a ProcessGroup listing every process type the workflow may use; JobID is
            // the order number and JobPartID is the item sequence, set after the earlier null
            // value.
            var intentTicket = FluentJdf.LinqToJdf.Ticket.CreateIntent();
            intentTicket.Ticket.Root.SetDescriptiveName(ConvertToNMTOKEN(jobName))
            .SetJobPartId(null)
            .SetJdfType("ProcessGroup")
            .SetXsiType("ProcessGroup")
            .SetTypeAndTypes(
            new string[]
            {
                "LayoutPreparation",
                "Imposition",
                "Interpreting",
                "Rendering",
                "DigitalPrinting",
                "Folding",
                "Stitching",
                "CoverApplication",
                "HoleMaking",
                "WireCombBinding",
                "Approval",
                "Delivery"
            })
              .SetStatus(JdfStatus.Waiting).SetVersion("1.3")
              .SetJobId(_order.OrderNumber.ToString())
              .SetJobPartId(_item.Seq.ToString()).SetAttributeValue("Type", "ProcessGroup");

            // RegionInfo needs a specific culture such as "en-US", which gives the currency symbol
            // "USD"; a neutral culture such as "en" makes RegionInfo throw.
            RegionInfo region = new RegionInfo(siteCulture.LCID);

            // Instruction and OperatorInstruction are added empty here only when the attribute has
            // no value; otherwise they are added below with the value.
            if (string.IsNullOrEmpty(GetItemAttributeValue("jdf_instruction", ""))) intentTicket.AddComment("Instruction", "");
            if (string.IsNullOrEmpty(GetItemAttributeValue("jdf_operatorinstruction", ""))) intentTicket.AddComment("OperatorInstruction", "");
            // The root comments follow a fixed order: Instruction and OperatorInstruction
            // placeholders, TicketVersion, Currency, Price, FinalCost, IsOrderPaid, then the
            // optional attribute comments.
            intentTicket.AddComment("TicketVersion", "1.0");
            intentTicket.AddComment("Currency", region.ISOCurrencySymbol);
            // Price.Value throws when the item price is null. Decimal.Round uses banker's
            // rounding, so 12.345 becomes 12.34, written as "12,34" when _culture is de-DE.
            intentTicket.AddComment("Price", Decimal.Round(_item.Price.Value, 2).ToString(_culture));
            intentTicket.AddComment("FinalCost", Decimal.Round(_item.Total, 2).ToString(_culture));
            intentTicket.AddComment("IsOrderPaid", _item.IsPaid.ToString());

            // Each optional comment below is added only when its attribute has a value; an empty
            // value leaves the comment out.
            string jdf_manuallabor = GetItemAttributeValue("jdf_manuallabor", "");
            if (!string.IsNullOrEmpty(jdf_manuallabor)) intentTicket.AddComment("ManualLabour", jdf_manuallabor);

            string jdf_instruction = GetItemAttributeValue("jdf_instruction", "");
            if (!string.IsNullOrEmpty(jdf_instruction)) intentTicket.AddComment("Instruction", jdf_instruction);

            string jdf_front = GetItemAttributeValue("jdf_front", "");
            if (!string.IsNullOrEmpty(jdf_front)) intentTicket.AddComment("Front", jdf_front);

            string jdf_operatorinstruction = GetItemAttributeValue("jdf_operatorinstruction", "");
            if (!string.IsNullOrEmpty(jdf_operatorinstruction)) intentTicket.AddComment("OperatorInstruction", jdf_operatorinstruction);

            string jdf_covers = GetItemAttributeValue("jdf_covers", "");
            if (!string.IsNullOrEmpty(jdf_covers)) intentTicket.AddComment("Covers", jdf_covers);

            string jdf_employee_role = GetItemAttributeValue("jdf_employee_role", "");
            string jdf_employee_familyname = GetItemAttributeValue("jdf_employee_familyname", "");
            string jdf_employee_firstname = GetItemAttributeValue("jdf_employee_firstname", "");

            // The Employee node under NodeInfo is written only when role, family name and first
            // name are all set.
            if (!string.IsNullOrEmpty(jdf_employee_role) && !string.IsNullOrEmpty(jdf_employee_familyname) && !string.IsNullOrEmpty(jdf_employee_firstname))
            {
                intentTicket.RootJdfNode.AddNode(Element.NodeInfo).AddNode(Element.Employee).With().Attribute("Class", "Implementation").Attribute("Roles", jdf_employee_role)
                     .AddNode(Element.Person).With().Attribute("Class", "Parameter").Attribute("FirstName", jdf_employee_firstname).Attribute("FamilyName", jdf_employee_familyname);
            }

            string jdf_approval_contacttype = GetItemAttributeValue("jdf_approval_contacttype", "");
            string jdf_approval_channeltype = GetItemAttributeValue("jdf_approval_channeltype", "");
            string jdf_approval_locator = GetItemAttributeValue("jdf_approval_locator", "");
            // The three attributes decide whether this block runs. The Locator is the first
            // approval's approver email, or jdf_approval_locator while the item has no approval
            // with an approver.
            if (!string.IsNullOrEmpty(jdf_approval_contacttype) && !string.IsNullOrEmpty(jdf_approval_channeltype) && !string.IsNullOrEmpty(jdf_approval_locator))
            {
                // The null-conditional calls let an item with no approvals, or an approval with no
                // approver user, fall back to jdf_approval_locator.
                var approval = _item.Approvals?.FirstOrDefault();
                var approvalParams = intentTicket.WithInput().ApprovalParams();
                approvalParams.With()
                       .Attribute("Class", "Parameter")
                       .Attribute("Status", "Available");
                approvalParams.With()
                   .AddNode(Element.ApprovalPerson).AddNode(Element.Contact)
                       .With().Attribute("Class", "Parameter")
                               .Attribute("ContactTypes", jdf_approval_contacttype)
                        .AddNode(Element.ComChannel).With()
                           .Attribute("ChannelType", "Email")
                           .Attribute("Class", "Parameter")
                           .Attribute("Locator", approval?.ApproverUser?.Email ?? jdf_approval_locator);
            }

            //Process Color Model
            string jdf_processcolormodel = GetItemAttributeValue("jdf_processcolormodel", "");
            // ColorantControl is added only when a process color model is given.
            if (!string.IsNullOrEmpty(jdf_processcolormodel))
            {
                intentTicket.WithInput().ColorantControl().With().Attribute("Class", "Parameter")
                    .Attribute("ProcessColorModel", jdf_processcolormodel)
                    .Attribute("Status", "Available");
            }

            // NodeInfo is always added as an available parameter, separate from the NodeInfo
            // element the Employee block may add under the root.
            var nodeInfo = intentTicket.WithInput().NodeInfo();

            nodeInfo.With().Attribute("Class", "Parameter")
                                .Attribute("Status", "Available");


            // Attributes set more than once on the same node keep the later value, so
            // CustomerJobName ends up as the item's product name.
            var customerInfo = intentTicket.WithInput().CustomerInfo();
            customerInfo.With().Attribute("Status", "Available")
                                .Attribute("Status", "Available")
                                .Attribute("CustomerJobName", _order.BillTo.FirstName)
                                .Attribute("CustomerJobName", _item.ProductName)
                                .Attribute("CustomerID", _order.OrderedBy.Login ?? _order.OrderedBy.Email)
                                .Attribute("BillingCode", "")
                                .Attribute("CostCenterName", "")
                                .Attribute("CostCenterPath", "")
                                .Attribute("CostCenterID", "")
                                .Attribute("CCPathIDs", "");

            // BillingCode starts empty and becomes the bill-to email only when one is present.
            if (!string.IsNullOrEmpty(_order.BillTo.Email))
                customerInfo.With().Attribute("BillingCode", _order.BillTo.Email);

            // Defaults: a FinalProduct component that is Unavailable, with the item quantity as
            // amount and 5 as combined process index.
            string jdf_componenttype = GetItemAttributeValue("jdf_componenttype", "FinalProduct");
            string jdf_componentstatus = GetItemAttributeValue("jdf_componentstatus", "Unavailable");
            // The default amount is the item quantity formatted with the current thread culture.
            string jdf_componentamount = GetItemAttributeValue("jdf_componentamount", _item.Quantity.ToString());
            string jdf_componentindex = GetItemAttributeValue("jdf_componentindex", "5");

            var outputComponent = intentTicket.WithOutput().Component().With()
             .Attribute("ComponentType", jdf_componenttype)
             .Attribute("Class", "Quantity")
             .Attribute("Status", jdf_componentstatus);


            //update resource link
            var parts = intentTicket.Ticket.Elements();
            // The search runs after the output Component is added; First throws if no
            // ResourceLinkPool or ComponentLink element is found.
            XElement componentLink = parts
            .Elements()
            .First(element => element.Name.LocalName == "ResourceLinkPool")
            .Elements()
            .First(element => element.Name.LocalName == "ComponentLink");

            // Amount and CombinedProcessIndex belong on the link to the component, so they are set
            // there and not on the Component resource.
            componentLink.SetAttributeValue("Amount", jdf_componentamount);
            componentLink.SetAttributeValue("CombinedProcessIndex", jdf_componentindex);

            // The Company node under CustomerInfo is added only when the bill-to business is set.
            if (!string.IsNullOrEmpty(_order.BillTo.Business))
            {
                customerInfo.With().AddNode(Element.Company)
                           .With().Attribute("Class", "Parameter").Attribute("OrganizationName", _order.BillTo.Business);
            }

            //Delivery Address
            var deliveryContact = intentTicket.WithInput().Contact();
            // The delivery contact always exists; each of its fields falls back to order data when
            // the ship-to value is empty.
            deliveryContact.With().Attribute("Class", "Parameter").Attribute("ContactTypes", "Delivery").Attribute("Status", "Available");

            // OrganizationName uses the ship-to business, else the bill-to business; the
            // department name is "" when the ordering user has no UserSiteCust.
            deliveryContact.With()
              .AddNode(Element.Company)
              .With().Attribute("Class", "Parameter").Attribute("OrganizationName",
                string.IsNullOrEmpty(_item.ShipTo.Business) ? _order.BillTo.Business : _item.ShipTo.Business)
                . AddNode(Element.OrganizationalUnit).With()
                            .Attribute("OrganizationalUnit", _order.OrderedBy.UserSiteCust != null ? _order.OrderedBy.UserSiteCust.DepartmentName : "");

            // Both names come from ShipTo only when the ShipTo first name is non-empty; otherwise
            // both come from the ordering user.
            deliveryContact.With().AddNode(Element.Person).With()
                        .Attribute("FirstName", string.IsNullOrEmpty(_item.ShipTo?.FirstName) ? _order.OrderedBy.FirstName : _item.ShipTo?.FirstName)
                        .Attribute("FamilyName", string.IsNullOrEmpty(_item.ShipTo?.FirstName) ? _order.OrderedBy.LastName : _item.ShipTo?.LastName);

            // Address parts are joined with spaces and only the ends trimmed. Example: "12 Main
            // St", "", "" gives "12 Main St", while an empty Address2 between two filled parts
            // leaves a double space.
            deliveryContact.With().AddNode(Element.Address).With()
           .Attribute("Street", string.Format("{0} {1} {2}", _item.ShipTo.Address1, _item.ShipTo.Address2, _item.ShipTo.Address3).Trim())
           .Attribute("City", _item.ShipTo.City)
           .Attribute("PostalCode", _item.ShipTo.Postal)
           .Attribute("Country", _item.ShipTo.Country);

            // Phone and email fall back from ShipTo to the ordering user and then to an empty
            // string, so a Locator attribute is always written.
            deliveryContact.With().AddNode(Element.ComChannel).With()
                .Attribute("Locator", string.IsNullOrEmpty(_item.ShipTo.Phone) ? (string.IsNullOrEmpty(_order.OrderedBy.Phone) ? "" : _order.OrderedBy.Phone) : _item.ShipTo.Phone)
                .Attribute("ChannelType", "Phone");

            deliveryContact.With().AddNode(Element.ComChannel).With()
                .Attribute("Locator", string.IsNullOrEmpty(_item.ShipTo.Email) ? (string.IsNullOrEmpty(_order.OrderedBy.Email) ? "" : _order.OrderedBy.Email) : _item.ShipTo.Email)
                .Attribute("ChannelType", "Email");

            // CustomerInfo points to the delivery contact through its ID; GetAttributeValueOrEmpty
            // gives "" if the contact has no ID.
            if (deliveryContact != null)
                customerInfo.With().AddNode(Element.ContactRef).With().Attribute("rRef", deliveryContact.Element.GetAttributeValueOrEmpty("ID"));

            //Bill to
            var billToContact = intentTicket.WithInput().Contact();
            // The billing contact is filled from BillTo, with phone and email falling back to the
            // ordering user.
            billToContact.With().Attribute("Class", "Parameter").Attribute("ContactTypes", "Billing").Attribute("Status", "Available");
            // The billing organization name is the bill-to business.
            billToContact.With()
                      .AddNode(Element.Company)
                           .With().Attribute("Class", "Parameter").Attribute("OrganizationName", _order.BillTo.Business);

            // Unlike the delivery contact, the billing names have no fallback and may be null.
            billToContact.With().AddNode(Element.Person)
                           .With().Attribute("FirstName", _order.BillTo.FirstName)
                           .Attribute("FamilyName", _order.BillTo.LastName);

            // Same address joining as the delivery contact, using the BillTo parts.
            billToContact.With().AddNode(Element.Address).With()
                .Attribute("Street", string.Format("{0} {1} {2}", _order.BillTo.Address1, _order.BillTo.Address2, _order.BillTo.Address3).Trim())
                .Attribute("City", _order.BillTo.City)
                .Attribute("PostalCode", _order.BillTo.Postal)
                .Attribute("Country", _order.BillTo.Country);

            // An empty BillTo phone falls back to the ordering user's phone, and then to "".
            billToContact.With().AddNode(Element.ComChannel).With()
                    .Attribute("Locator", string.IsNullOrEmpty(_order.BillTo.Phone) ? (string.IsNullOrEmpty(_order.OrderedBy.Phone) ? "" : _order.OrderedBy.Phone) : _order.BillTo.Phone)
                    .Attribute("ChannelType", "Phone");

            billToContact.With().AddNode(Element.ComChannel).With()
                    .Attribute("Locator", string.IsNullOrEmpty(_order.BillTo.Email) ? (string.IsNullOrEmpty(_order.OrderedBy.Email) ? "" : _order.OrderedBy.Email) : _order.BillTo.Email)
                    .Attribute("ChannelType", "Email");

            // A second ContactRef is added under CustomerInfo, this time for the billing contact.
            if (billToContact != null)
                customerInfo.With().AddNode(Element.ContactRef).With().Attribute("rRef", billToContact.Element.GetAttributeValueOrEmpty("ID"));

            //Add Contacts
            ResourceNodeBuilder authorContact = null;

            // The author contact is created only when both author names are set; authorContact
            // otherwise stays null and no reference is added.
            string jdf_author_firstname = GetItemAttributeValue("jdf_author_firstname", "");
            string jdf_author_familyname = GetItemAttributeValue("jdf_author_familyname", "");
            if (!string.IsNullOrEmpty(jdf_author_firstname) && !string.IsNullOrEmpty(jdf_author_familyname))
            {
                authorContact = intentTicket.WithInput().Contact();
                authorContact.With().Attribute("Class", "Parameter").Attribute("ContactTypes", "Author").Attribute("Status", "Available");
                // Every name passes through ConvertToNMTOKEN, so "Anne Marie" and "O'Neil" give
                // DescriptiveName "Anne-Marie-ONeil".
                authorContact.With()
                      .AddNode(Element.Person)
                           .With().Attribute("Class", "Parameter").Attribute("DescriptiveName", ConvertToNMTOKEN(string.Format("{0} {1}", jdf_author_firstname, jdf_author_familyname)))
                           .Attribute("FamilyName", ConvertToNMTOKEN(string.Format("{0}", jdf_author_familyname)))
                           .Attribute("FirstName", ConvertToNMTOKEN(string.Format("{0}", jdf_author_firstname)));
            }

            // The third ContactRef, added only when the author contact was created.
            if (authorContact != null)
                customerInfo.With().AddNode(Element.ContactRef).With().Attribute("rRef", authorContact.Element.GetAttributeValueOrEmpty("ID"));

            //Add CoverApplicationParams
            var coverApplicationParams = intentTicket.WithInput().CoverApplicationParams();
            // CoverApplicationParams and GluingParams are always added with no settings of their
            // own.
            coverApplicationParams.With().Attribute("Class", "Parameter");

            //Add DeliveryParams
            string jdf_delivery_method = GetItemAttributeValue("jdf_delivery_method", "");
            // ShippingMethod must not be null here. DeliveryParams is added only when the shipping
            // method has a service name.
            if (!string.IsNullOrEmpty(_item.ShippingMethod.ServiceName))
            {
                var deliveryParams = intentTicket.WithInput().DeliveryParams();
                // The service name becomes the text of a Comment whose ID is "CM_" plus 32 hex
                // digits of a new Guid, so the ID differs on every run.
                deliveryParams.With().Attribute("Class", "Parameter").Attribute("Status", "Available")
                    .AddNode(Element.Comment).With()
                    .Attribute("ID", "CM_" + Guid.NewGuid().ToString("N")).Element.Value = _item.ShippingMethod.ServiceName;

                // The delivery method is written only inside this block, so it is ignored when
                // there is no shipping service name.
                if (!string.IsNullOrEmpty(jdf_delivery_method))
                    deliveryParams.With().Attribute("Method", jdf_delivery_method);
            }

            // The Device resource is added only when a device ID is given.
            string jdf_deviceid = GetItemAttributeValue("jdf_deviceid", "");
            if (!string.IsNullOrEmpty(jdf_deviceid))
            {
                intentTicket.WithInput().Device().With()
                    .Attribute("Class", "Implementation")
                    .Attribute("DeviceID", jdf_deviceid)
                    .Attribute("Status", "Available");
            }

            //Add Media
            Dictionary<string, ResourceNodeBuilder> availableMedia = new Dictionary<string, ResourceNodeBuilder>();
            // Media entries are read as jdf_media1_*, jdf_media2_* and so on until the first index
            // without a usable dimension.
            bool moreMedia = true;
            // The index rises only after a medium is added, so each dictionary key is new and Add
            // cannot fail.
            int availableMediaIndex = 1;

            // The loop stops at the first gap: with media1 and media3 defined but not media2, only
            // media1 is added.
            do
            {

                // The dimension is the paper name converted by GetPaperType; a missing or unknown
                // name gives "" and ends the loop.
                string jdf_media_dimension = GetPaperType(GetItemAttributeValue(string.Format("jdf_media{0}_dimension", availableMediaIndex), ""));
                string jdf_media_color = GetItemAttributeValue(string.Format("jdf_media{0}_color", availableMediaIndex), "White");
                string jdf_media_type = GetItemAttributeValue(string.Format("jdf_media{0}_type", availableMediaIndex), "Paper");
                string jdf_media_weight = GetItemAttributeValue(string.Format("jdf_media{0}_weight", availableMediaIndex), "65");
                string jdf_media_status = GetItemAttributeValue(string.Format("jdf_media{0}_status", availableMediaIndex), "Available");

                // Other media attributes have defaults (White, Paper, weight 65, Available), so
                // only the dimension decides whether a medium exists.
                if (!string.IsNullOrEmpty(jdf_media_dimension))
                {
                    var media = intentTicket.WithInput().Media();
                    media.With()
                            .Attribute("Class", "Consumable")
                            .Attribute("Dimension", jdf_media_dimension)
                            .Attribute("MediaColorName", jdf_media_color)
                            .Attribute("MediaType", jdf_media_type)
                            .Attribute("Status", jdf_media_status)
                            .Attribute("Weight", jdf_media_weight);


                    // Keys are "media1", "media2" and so on, in lower case, matching the lowered
                    // lookups below.
                    availableMedia.Add(string.Format("media{0}", availableMediaIndex), media);
                    availableMediaIndex += 1;
                }
                else
                    moreMedia = false;
            } while (moreMedia);

            string jdf_digitalprintparams_collate = GetItemAttributeValue("jdf_digitalprintparams_collate", "None");
            string jdf_digitalprintparams_outputbin = GetItemAttributeValue("jdf_digitalprintparams_outputbin", "Stacker");
            string jdf_digitalprintparams_PartIDKeys = GetItemAttributeValue("jdf_digitalprintparams_PartIDKeys", "RunIndex");
            string jdf_digitalprintparams_roundindex = GetItemAttributeValue("jdf_digitalprintparams_roundindex", "");
            // The main media setting is a number with "media" put in front: "2" selects "media2",
            // and the default is media1.
            string jdf_mainMedia = "media" + GetItemAttributeValue("jdf_digitalprintparams_mainmedia", "1");
            // The round media, like jdf_layout_mediaid, must be given as the full key such as
            // "media2", since no prefix is added.
            string jdf_roundMedia = GetItemAttributeValue("jdf_digitalprintparams_roundMedia", "");

            ResourceNodeBuilder mainMediaNode = null;
            ResourceNodeBuilder roundMediaNode = null;
            // DigitalPrintingParams is added only when the main media key matches a medium from
            // the loop; with no media, none is added.
            if (availableMedia.TryGetValue(jdf_mainMedia.ToLower(), out mainMediaNode))
            {
                var digitalPrintingParamsNode = intentTicket.WithInput().DigitalPrintingParams();
                digitalPrintingParamsNode
                    .With().Attribute("Class", "Implementation")
                        .Attribute("Collate", jdf_digitalprintparams_collate)
                        .Attribute("OutputBin", jdf_digitalprintparams_outputbin)
                        .Attribute("PartIDKeys", jdf_digitalprintparams_PartIDKeys)
                        .Attribute("Status", "Available").AddNode(Element.MediaRef)
                        .With().Attribute("rRef", mainMediaNode.Element.GetAttributeValueOrNull("ID"));

                // The nested round entry needs both a matching round media key and a non-empty
                // round index.
                if (availableMedia.TryGetValue(jdf_roundMedia.ToLower(), out roundMediaNode))
                {
                    if (!string.IsNullOrEmpty(jdf_digitalprintparams_roundindex))
                    {

                        digitalPrintingParamsNode.With().AddNode(Element.DigitalPrintingParams).With()
                                        .Attribute("RoundIndex", jdf_digitalprintparams_roundindex)
                                        .AddNode(Element.MediaRef).With()
                                        .Attribute("rRef", roundMediaNode.Element.GetAttributeValueOrNull("ID"));
                    }
                }
            }

            //Add Holes/Stapling of final product.
            string jdf_exposedmedia_holetype = GetItemAttributeValue("jdf_exposedmedia_holetype", "");
            string jdf_exposedmedia_holeNumber = GetItemAttributeValue("jdf_exposedmedia_holeNumber", "");    //When Explicit , set number
            // ExposedMedia is added only when a hole type is given.
            if (!string.IsNullOrEmpty(jdf_exposedmedia_holetype))
            {
                var holes = intentTicket.WithInput().ExposedMedia();
                holes.With().Attribute("Class", "Handling").Attribute("Status", "Available").AddNode(Element.Media).With()
                        .Attribute("Class", "Consumable").Attribute("HoleType", jdf_exposedmedia_holetype);

                // The hole number is written only for the "explicit" type, ignoring case; for any
                // other type it is ignored.
                if (jdf_exposedmedia_holetype.Equals("explicit", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(jdf_exposedmedia_holeNumber))
                    holes.With().Attribute("HoleNumber", jdf_exposedmedia_holeNumber);
            }

            //Add Folding
            string jdf_folding = GetItemAttributeValue("jdf_folding", "");
            // FoldingParams is added only when a fold catalog is given.
            if (!string.IsNullOrEmpty(jdf_folding))
            {
                var folding = intentTicket.WithInput().FoldingParams();
                folding.With().Attribute("Class", "Parameter").Attribute("FoldCatalog", jdf_folding).Attribute("Status", "Available");
            }

            //Add GluingParams
            var gluingParam = intentTicket.WithInput().GluingParams();
            // Always added as an available parameter, with no gluing details.
            gluingParam.With().Attribute("Class", "Parameter").Attribute("Status", "Available");

            //Add HoleMakingParams
            string jdf_holetype = GetItemAttributeValue("jdf_holetype", "");
            string jdf_holeNumber = GetItemAttributeValue("jdf_holeNumber", "");    //When Explicit , set number
            // HoleMakingParams follows the same rule as ExposedMedia: added only with a hole type,
            // with the number kept only for "explicit".
            if (!string.IsNullOrEmpty(jdf_holetype))
            {
                var holeMaking = intentTicket.WithInput().HoleMakingParams();
                holeMaking.With().Attribute("Class", "Parameter").Attribute("HoleType", jdf_holetype).Attribute("Status", "Available");
                if (jdf_holetype.Equals("explicit", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(jdf_holeNumber))
                    holeMaking.With().Attribute("HoleNumber", jdf_holeNumber);
            }

            //Add artworks LayoutElement
            string jdf_layoutelement = GetItemAttributeValue("jdf_layoutelement", "");
            // Kept in the field so that the Process methods can add FileSpecs to this node after
            // construction.
            _layoutElementNode = intentTicket.WithInput().LayoutElement();
            _layoutElementNode.With()
                  .Attribute("Class", "Parameter")
                  .Attribute("Status", "Available");

            // A URL set in jdf_layoutelement becomes the first FileSpec, before any file added by
            // the Process methods.
            if (!string.IsNullOrEmpty(jdf_layoutelement))
            {
                _layoutElementNode.With().AddNode(Element.FileSpec).With()
                               .Attribute("Class", "Parameter")
                               .Attribute("URL", jdf_layoutelement);
            }

            //Add LayoutPreparationParams
            string jdf_layout_foldcatalog = GetItemAttributeValue("jdf_layout_foldcatalog", "F4-1");
            // Defaults: fold catalog F4-1, two-sided flip on Y, FoldCatalog presentation direction
            // and reduce-to-fit sizing.
            string jdf_layout_sides = GetItemAttributeValue("jdf_layout_sides", "TwoSidedFlipY");
            string jdf_layout_presentationdirection = GetItemAttributeValue("jdf_layout_presentationdirection", "FoldCatalog");
            string jdf_layout_sizepolicy = GetItemAttributeValue("jdf_layout_sizepolicy", "ReduceToFit");

            string jdf_layout_mediaid = GetItemAttributeValue("jdf_layout_mediaid", "");    //media1

            ResourceNodeBuilder layoutMediaNode = null;
            // LayoutPreparationParams is always added, with one PageCell holding a FitPolicy.
            ResourceNodeBuilder layoutPreparationParamsNode = intentTicket.WithInput().LayoutPreparationParams();
            layoutPreparationParamsNode.With().Attribute("Class", "Parameter")
                                                    .Attribute("Status", "Available")
                                                    .Attribute("FoldCatalog", jdf_layout_foldcatalog)
                                                    .Attribute("Sides", jdf_layout_sides)
                                                    .Attribute("PresentationDirection", jdf_layout_presentationdirection).AddNode(Element.PageCell).With()
                                                    .AddNode(Element.FitPolicy).With().Attribute("Class", "Parameter")
                                                    .Attribute("SizePolicy", jdf_layout_sizepolicy);

            // A MediaRef is added to the PageCell only when jdf_layout_mediaid names a medium from
            // the loop; an empty value matches none.
            if (availableMedia.TryGetValue(jdf_layout_mediaid.ToLower(), out layoutMediaNode))
            {
                // Element(Element.PageCell) takes the first PageCell child, which is the one added
                // just above.
                layoutPreparationParamsNode.Element.Element(Element.PageCell)
                           .Add(new XElement(Element.MediaRef, new XAttribute("rRef", layoutMediaNode.Element.GetAttributeValueOrNull("ID"))));
            }


            //Add RunList
            string jdf_runlist_npages = GetItemAttributeValue("jdf_runlist_npages", "");
            // NPage is written even when empty, as NPage="".
            var runListNode = intentTicket.WithInput().RunList();
            runListNode.With()
                .Attribute("NPage", jdf_runlist_npages)
                .Attribute("Status", "Available");

            // The RunList points to the LayoutElement by ID, linking the page list to the artwork
            // files.
            if (_layoutElementNode != null)
            {
                runListNode.With().AddNode(Element.LayoutElementRef).With()
                      .Attribute("rRef", _layoutElementNode.Element.GetAttributeValueOrNull("ID"));
            }

            // Only the inner ticket is returned; the constructor stores it for ExecutionFinished.
            return intentTicket.Ticket;
        }

        /// <summary>
        /// Maps a paper name, ignoring case and outer spaces, to two space-separated numbers for
        /// the Media Dimension attribute.
        /// </summary>
        private string GetPaperType(string paper)
        {
            //paper size in Point
            switch (paper.ToUpper().Trim())
            {
                case "A0":
                    return "2383.9344 3370.392";    //2383.9344 3370.392
                case "A1":
                    return "1683.7776 2383.9344";   //1683.7776 2383.9344
                case "A2":
                    return "1190.5488 1683.7776";   //1190.5488 1683.7776
                case "A3":
                    return "1190.5488 841.8888";    //1190.5488 841.8888
                case "A4":
                    return "595.2744 841.8888";     //595.2744 841.8888
                case "A5":
                    return "595.2744 419.5296";     //595.2744 419.5296
                case "LETTER":
                    return "612 792";               //612 792
                case "LEGAL":
                    return "612 1008";              //612 1008
                case "LEDGER":
                    return "1224 792";              //1224 792
                case "FOOLSCAP":
                    return "1224 972";              //1224 972
                case "EXECUTIVE":
                    return "756 522";
                case "COMMERCIAL":
                    return "595.2744 765";
                case "STATEMENT":               //612 396
                    return "612 396";
                // Any unlisted name, and an empty string, returns "", which the media loop reads
                // as no more media.
                default: return "";
            }
        }

    }
}
