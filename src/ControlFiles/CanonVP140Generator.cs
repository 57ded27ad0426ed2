/*
 * Builds a JDF intent ticket describing one order item for a digital print workflow, and writes it
 * as a .JDF file into the given folder. The constructor cleans the item name to form the file
 * path, then calls CreateJdfTicket once. CreateJdfTicket reads the order, the item, the product
 * and mostly "jdf_"-prefixed attributes through GetItemAttributeValue, which checks item pricing
 * parameters before product attributes. It also keeps the ticket's LayoutElement resource in
 * _layoutElementNode. ProcessGeneratedFile, ProcessProductAsset and ProcessUploadedFile each
 * append one FileSpec per generated file to that shared LayoutElement, then rewrite the whole
 * ticket to disk. Repeated calls therefore add to earlier FileSpecs and overwrite the same file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using FluentJdf.LinqToJdf;
using FluentJdf.LinqToJdf.Builder.Jdf;
using System.IO;
using System.Xml.Linq;
using System.Globalization;
using NLog;
using FluentJdf.Configuration;
using Infrastructure.Container.CastleWindsor;
using Ellalix.Cyrorel.Tools.AWI.Entities;
namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    /// <summary>
    /// Each instance serves one order item. The ticket is complete after construction except for
    /// the file references added by the Process methods.
    /// </summary>
    public class CanonVP140Generator : IControlFileGenerator
    {

        #region Private Variables

        /// <summary>
        /// Culture used to format the Price and FinalCost comments; for example 12.5 becomes
        /// "12.50" in en-US and "12,50" in fr-FR.
        /// </summary>
        private CultureInfo _culture;
        private OrderInfo _order;
        private OrderInfoItem _item;
        private ProductData _product;
        /// <summary>
        /// Its Culture name selects the region whose ISO currency symbol is written as the Currency
        /// comment.
        /// </summary>
        private Site _site;
        /// <summary>
        /// Full path of the .JDF file. Each Process method that receives at least one generated
        /// file name writes the ticket here, replacing the previous contents.
        /// </summary>
        private string _controlFilePath;
        /// <summary>
        /// Built once in the constructor and later mutated through _layoutElementNode. Every write
        /// serializes its current state with ToString.
        /// </summary>
        private FluentJdf.LinqToJdf.Ticket _jdfTicket;
        /// <summary>
        /// Set by CreateJdfTicket to the LayoutElement input resource. The Process methods add
        /// FileSpec children to it, so it must be assigned before they run; the constructor ensures
        /// that.
        /// </summary>
        private ResourceNodeBuilder _layoutElementNode;
        #endregion

        #region Properties

        public bool RenameFiles
        {
            // The generator never asks for the generated files to be renamed.
            get { return false; }
        }

        public ControlFileType Type
        {
            get { return ControlFileType.CanonPrismaDirectJDF; }
        }
        
        public string ControlFilePath
        {
            get { return _controlFilePath; }
        }

        #endregion 
        #region Constructor
        /// <summary>
        /// Points per millimetre, i.e. 72 points per inch divided by 25.4 mm per inch.
        /// </summary>
        readonly double MM_TO_POINTS = 2.83464567;
        /// <summary>
        /// Points per inch.
        /// </summary>
        readonly double IN_TO_POINTS = 72;
        readonly string OCENameSpace = "http://www.oce.com/JDF_Extension/1_00";
        readonly string jcNamespace = "oce-com-pa-jc";
        /// <summary>
        /// The fields are assigned first because CreateJdfTicket, called at the end, reads all of
        /// them. Missing order data therefore surfaces as an exception from this constructor.
        /// </summary>
        public CanonVP140Generator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, CultureInfo culture, Guid executionID, Site siteinfo)
        {
            _culture = culture;
            _order = order;
            _item = item;
            _product = product;
            _site = siteinfo;
            // Control characters, quotes, colons, pipes and every other character the OS forbids in
            // file names are removed because the name becomes part of the file name. An empty or
            // null item name still yields "{order}-{seq}-.JDF".
            string itemName = item.ItemName;
            if (!string.IsNullOrEmpty(itemName))
            {
                itemName = itemName.Replace("\n", String.Empty).Replace("\r", String.Empty).Replace("\t", string.Empty).Replace("\"", string.Empty).Replace(":", String.Empty).Replace("|", "").Trim();
                itemName = string.Concat(itemName.Split(Path.GetInvalidFileNameChars())).Trim();
            }
            // For example, order 1001, seq 2 and item name " Flyer: A5 " give "1001-2-Flyer
            // A5.JDF" inside controlFilePath; inner spaces are kept.
            this._controlFilePath = Path.Combine(controlFilePath, string.Format("{0}-{1}-{2}.JDF", order.OrderNumber, item.Seq, itemName));
            this._jdfTicket = CreateJdfTicket();
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Proof files add nothing to the ticket, and this method writes no file.
        /// </summary>
        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {
        }
        /// <summary>
        /// Strips characters outside the allowed set, then turns spaces into hyphens, so "Flyer A5
        /// (x2)" becomes "Flyer-A5-x2". Only ASCII letters, digits, space, "_" and "-" are kept.
        /// </summary>
        private string ConvertToNMTOKEN(string source) {
            Regex r = new Regex("[^a-zA-Z0-9 _-]");
            // The hyphen is last in the character class, so it is literal and existing hyphens
            // survive. Each space becomes its own hyphen, so "A  B" becomes "A--B", and a string
            // of only disallowed characters becomes empty.
            return r.Replace(source, String.Empty).Replace(" ", "-");
        }
        /// <summary>
        /// Certain brokering links served by handler have to be decoded, and URL-encoded
        /// </summary>
        /// <param name="url">URL to analyze</param>
        private string PreventHandlerURL(string url) {
            if (url.Contains("/Handler.ashx?path=")) {
                string[] splitted = url.Split(new string[] { "/Handler.ashx?path=" }, StringSplitOptions.None);
                url = splitted[0] + HttpUtility.UrlDecode(splitted[1]);
                url = HttpUtility.UrlPathEncode(url);
            }
            // The Uri constructor needs an absolute URL and throws UriFormatException otherwise.
            // The result is the last path segment, here "a b.pdf" after unescaping by LocalPath.
            Uri uri = new Uri(url);
            return Path.GetFileName(uri.LocalPath);
        }
        /// <summary>
        /// Each generated file name becomes a FileSpec under the LayoutElement. Its URL is
        /// FileInfo.FullName, so a relative name is resolved against the process's current
        /// directory. With an empty array nothing is added and no file is written.
        /// </summary>
        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (generatedFileNames.Length != 0)
            {
                for (int i = 0; i < generatedFileNames.Length; i++)
                {
                    FileInfo info = new FileInfo(generatedFileNames[i]);
                    // The MIME subtype is the file extension without its dot, so "job.pdf" gives
                    // "application/pdf". A file name with no extension gives "application/".
                    _layoutElementNode.AddNode(Element.FileSpec).With().Attribute("MimeType", string.Format("application/" + info.Extension.TrimStart('.'))).Attribute("URL", info.FullName);
                } File.WriteAllText(_controlFilePath, _jdfTicket.ToString());
            }
        }
        /// <summary>
        /// Same steps as ProcessGeneratedFile. FileSpecs added here join those from earlier calls,
        /// because all three methods share _layoutElementNode and _jdfTicket.
        /// </summary>
        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            if (generatedFileNames.Length != 0)
            {
                for (int i = 0; i < generatedFileNames.Length; i++)
                {
                    FileInfo info = new FileInfo(generatedFileNames[i]);
                    _layoutElementNode.AddNode(Element.FileSpec).With().Attribute("MimeType", string.Format("application/" + info.Extension.TrimStart('.'))).Attribute("URL", info.FullName);
                }
                File.WriteAllText(_controlFilePath, _jdfTicket.ToString());
            }
        }
        /// <summary>
        /// Same steps as ProcessGeneratedFile; the file on disk is rewritten with every FileSpec
        /// collected so far.
        /// </summary>
        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (generatedFileNames.Length != 0)
            {
                for (int i = 0; i < generatedFileNames.Length; i++)
                {
                    FileInfo info = new FileInfo(generatedFileNames[i]);
                    _layoutElementNode.AddNode(Element.FileSpec).With().Attribute("MimeType", string.Format("application/" + info.Extension.TrimStart('.'))).Attribute("URL", info.FullName);
                }
                File.WriteAllText(_controlFilePath, _jdfTicket.ToString());
            }
        }
        

        /// <summary>
        /// Interface callback that leaves the ticket and the file untouched.
        /// </summary>
        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        {

        }

        /// <summary>
        /// Interface callback that leaves the ticket and the file untouched.
        /// </summary>
        public void ExecutionFinished(Guid executionID)
        {

        }
        #endregion

        #region Private Methods

        /// <summary>
        /// The first pricing-parameter attribute whose key, as a string, matches case-insensitively
        /// wins. Only when that yields null or empty is the product's attribute of the same name
        /// used. For example, pricing "jdf_folding" = "" with product "jdf_folding" = "F2-1"
        /// returns "F2-1".
        /// </summary>
        private string GetItemAttributeValue(string key, string defaultValue = "")
        {
            string value = null;

            if (_item.PricingParameters.Attributes != null && _item.PricingParameters.Attributes.Count > 0)
                value = Convert.ToString(_item.PricingParameters
                    .Attributes
                    .Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => x.Value)
                    .FirstOrDefault());
            // Product attribute names are compared case-insensitively, and only the first match is
            // used.
            if (string.IsNullOrEmpty(value))
                value = _product.Attributes
                    .Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => x.AttributeValue)
                    .FirstOrDefault();

            // defaultValue applies only when no product attribute matches. A matching product
            // attribute with an empty value returns "", not the default, and callers then treat
            // the value as absent.
            return value ?? defaultValue;
        }

        /// <summary>
        /// Builds the whole ticket in one pass. Order matters in two places: each ContactRef reads
        /// the ID of a Contact resource created just before it, and the media dictionary must be
        /// filled before DigitalPrintingParams and LayoutPreparationParams look up their MediaRef
        /// targets.
        /// </summary>
        private Ticket CreateJdfTicket()
        {
            try
            {
            // Container and FluentJdf settings are reset before any ticket is built. A failure is
            // rethrown as a plain Exception whose message joins the original message, the inner
            // exception and the stack trace.
            Infrastructure.Core.Configuration.Settings.UseCastleWindsor();
            FluentJdfLibrary.Settings.ResetToDefaults();}
            catch (Exception ex) { throw new Exception (ex.Message + ex.InnerException + ex.StackTrace); }

            // _site.Culture must be a culture name the runtime knows; otherwise the CultureInfo
            // constructor throws.
            var siteCulture = new CultureInfo(_site.Culture);

            var unitToPoints = _culture.Name.Equals("en-US", StringComparison.InvariantCultureIgnoreCase) ? IN_TO_POINTS : MM_TO_POINTS;

            var itemName = _item.ItemName;
            // An empty item name falls back to the product name. The chosen name is passed through
            // ConvertToNMTOKEN, so "Flyer A5 (x2)" appears as "Flyer-A5-x2" in DescriptiveName.
            if (string.IsNullOrEmpty(itemName))
                itemName = _product.ProductName;

            var jdfIntent = Ticket.CreateIntent();
            // The root is a ProcessGroup that combines the listed process types, with JobID set to
            // the order number and JobPartID set to the item sequence.
            jdfIntent.Ticket.Root
                .SetDescriptiveName(ConvertToNMTOKEN(itemName))
                .SetJobPartId(null)
                .SetJdfType("ProcessGroup")
                .SetXsiType("ProcessGroup")
                .SetTypeAndTypes(new[] {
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
                    "Delivery" })
                .SetStatus(JdfStatus.TestRunInProgress)
                .SetVersion("1.3")
                .SetJobId(_order.OrderNumber.ToString())
                .SetJobPartId(_item.Seq.ToString());

            // Writes the Type attribute directly on the root element so it reads ProcessGroup
            // after SetTypeAndTypes.
            jdfIntent.Ticket.Root.SetAttributeValue("Type", "ProcessGroup");

            // RegionInfo needs a specific culture such as "fr-FR"; a neutral culture such as "fr"
            // makes this constructor throw ArgumentException.
            var region = new System.Globalization.RegionInfo(siteCulture.LCID);

            if (string.IsNullOrEmpty(GetItemAttributeValue("jdf_instruction", ""))) jdfIntent.AddComment("Instruction", "");
            if (string.IsNullOrEmpty(GetItemAttributeValue("jdf_operatorinstruction", ""))) jdfIntent.AddComment("OperatorInstruction", "");
            jdfIntent.AddComment("TicketVersion", "1.0");
            jdfIntent.AddComment("Currency", region.ISOCurrencySymbol);
            // _item.Price is read through Value, so a null price throws InvalidOperationException.
            // decimal.Round rounds half to even, so 12.345 is written as "12.34".
            jdfIntent.AddComment("Price", decimal.Round(_item.Price.Value, 2).ToString(_culture));
            jdfIntent.AddComment("FinalCost", decimal.Round(_item.Total, 2).ToString(_culture));
            // Written as "True" or "False".
            jdfIntent.AddComment("IsOrderPaid", _item.IsPaid.ToString());

            // Each optional comment is added only when its attribute has a value. Instruction and
            // OperatorInstruction were added empty above only when their attribute has no value,
            // so the ticket holds one comment of each.
            var manualLabor = GetItemAttributeValue("jdf_manuallabor", "");
            if (!string.IsNullOrEmpty(manualLabor)) jdfIntent.AddComment("ManualLabour", manualLabor);
            var instruction = GetItemAttributeValue("jdf_instruction", "");
            if (!string.IsNullOrEmpty(instruction)) jdfIntent.AddComment("Instruction", instruction);
            var front = GetItemAttributeValue("jdf_front", "");
            if (!string.IsNullOrEmpty(front)) jdfIntent.AddComment("Front", front);
            var operatorinstruction = GetItemAttributeValue("jdf_operatorinstruction", "");
            if (!string.IsNullOrEmpty(operatorinstruction)) jdfIntent.AddComment("OperatorInstruction", operatorinstruction);
            var covers = GetItemAttributeValue("jdf_covers", "");
            if (!string.IsNullOrEmpty(covers)) jdfIntent.AddComment("Covers", covers);
            // NodeInfo
            var nodeInfoRoles = GetItemAttributeValue("jdf_employee_role", "");
            var nodeInfoFamilyName = GetItemAttributeValue("jdf_employee_familyname", "");
            var nodeInfoFirstName = GetItemAttributeValue("jdf_employee_firstname", "");
            // The NodeInfo employee block is emitted only when role, family name and first name
            // are all present; if any one is missing, none of them appear.
            if (!String.IsNullOrEmpty(nodeInfoRoles) && !String.IsNullOrEmpty(nodeInfoFamilyName) && !String.IsNullOrEmpty(nodeInfoFirstName))
            {
                var nodeInfoNode = jdfIntent.RootJdfNode
                    .AddNode(Element.NodeInfo);
                nodeInfoNode.AddNode(Element.Employee)
                    .With()
                        .Attribute("Class", "Implementation")
                        .Attribute("Roles", nodeInfoRoles)
                    .AddNode(Element.Person)
                        .With()
                            .Attribute("Class", "Parameter")
                            .Attribute("FirstName", nodeInfoFirstName)
                            .Attribute("FamilyName", nodeInfoFamilyName);

            }
            //ApprovalParams if any
            var approvalContactType = GetItemAttributeValue("jdf_approval_contacttype", "");
            var approvalChannelType = GetItemAttributeValue("jdf_approval_channeltype", "");
            var approvalLocator = GetItemAttributeValue("jdf_approval_locator", "");
            // All three approval attributes must be set to emit ApprovalParams. The address
            // written is the first approval's approver e-mail, or jdf_approval_locator while the
            // item has no approval with an approver.
            if (!String.IsNullOrEmpty(approvalContactType) && !String.IsNullOrEmpty(approvalChannelType) && !String.IsNullOrEmpty(approvalLocator))
            {
                // Only the first approval is consulted, and a null Approvals list is treated like
                // an empty one.
                var approval = _item.Approvals?.FirstOrDefault();
                var approvalParamsNode = jdfIntent.WithInput().ApprovalParams();
                approvalParamsNode.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("Status", "Available");
                // jdf_approval_channeltype only decides whether this block is written; the
                // ComChannel's ChannelType is always "Email".
                approvalParamsNode
                    .With()
                        .AddNode(Element.ApprovalPerson)
                        .AddNode(Element.Contact)
                            .With()
                                .Attribute("Class", "Parameter")
                                .Attribute("ContactTypes", approvalContactType)
                        .AddNode(Element.ComChannel)
                            .With()
                                .Attribute("ChannelType", "Email")
                                .Attribute("Class", "Parameter")
                                .Attribute("Locator", approval?.ApproverUser?.Email ?? approvalLocator);
              
            }
            var processColorModel = GetItemAttributeValue("jdf_processcolormodel", "");
            // A ColorantControl resource exists only when jdf_processcolormodel has a value.
            if (!String.IsNullOrEmpty(processColorModel))
            {
                var colorantControlNode = jdfIntent.WithInput().ColorantControl();
                colorantControlNode.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("ProcessColorModel", processColorModel)
                    .Attribute("Status", "Available");
            }
            //NodeInfo

            var nodeInfo = jdfIntent.WithInput().NodeInfo();
            // This is a NodeInfo input resource, separate from the NodeInfo element added directly
            // under the root for the employee.
            nodeInfo.With()
                .Attribute("Class", "Parameter")
                .Attribute("Status", "Available");
            // CustomerID takes the ordering user's login, and falls back to the e-mail only when
            // the login is null; an empty login is kept.
            var customerInfo = jdfIntent.WithInput().CustomerInfo();
            customerInfo.With()
                .Attribute("Status", "Available")
                .Attribute("Status", "Available")
                .Attribute("CustomerJobName", _order.BillTo.FirstName)
                .Attribute("CustomerJobName", _item.ProductName)
                .Attribute("CustomerID", _order.OrderedBy.Login ?? _order.OrderedBy.Email)
                .Attribute("BillingCode", "")
                .Attribute("CostCenterName", "")
                .Attribute("CostCenterPath", "")
                .Attribute("CostCenterID", "")
                .Attribute("CCPathIDs", "");
            // When the bill-to e-mail is non-empty, it is written as BillingCode.
            if (!string.IsNullOrEmpty(_order.BillTo.Email))
                customerInfo.With()
                    .Attribute("BillingCode", _order.BillTo.Email);
            // Defaults when no attribute is set: ComponentType FinalProduct, Status Unavailable,
            // Amount equal to the item quantity, and CombinedProcessIndex "5".
            var componentType = GetItemAttributeValue("jdf_componenttype", "FinalProduct");
            var componentStatus = GetItemAttributeValue("jdf_componentstatus", "Unavailable");
            var componentAmount = GetItemAttributeValue("jdf_componentamount", _item.Quantity.ToString());
            var componentIndex = GetItemAttributeValue("jdf_componentindex", "5");

            var componentNode = jdfIntent
                .WithOutput()
                    .Component();
            componentNode
                .With()
                    .Attribute("ComponentType", componentType)
                    .Attribute("Class", "Quantity")
                    .Attribute("Status", componentStatus);
            var rootElements = jdfIntent.Ticket.Elements();
            // Amount and CombinedProcessIndex belong on the ComponentLink rather than on the
            // Component, so the link is found by walking the raw XML. Only the first ComponentLink
            // in the first ResourceLinkPool under the root is changed, and First throws
            // InvalidOperationException if either is absent.
            var componentLink = rootElements.Elements().Where(element => element.Name.LocalName == "ResourceLinkPool").First().Elements()
                .Where(element => element.Name.LocalName == "ComponentLink").First();
            componentLink.SetAttributeValue("Amount", componentAmount);
            componentLink.SetAttributeValue("CombinedProcessIndex", componentIndex);
            // A Company element is attached to CustomerInfo only when the bill-to business name is
            // non-empty.
            if (!string.IsNullOrEmpty(_order.BillTo.Business))
                customerInfo.With().AddNode(Element.Company)
                    .With()
                        .Attribute("Class", "Parameter")
                        .Attribute("OrganizationName", _order.BillTo.Business);

            // The delivery contact is taken from the item's ship-to address. Empty fields fall
            // back to the bill-to or ordering-user data as shown per attribute.
            var contactDelivery = jdfIntent
                .WithInput()
                    .Contact();
            contactDelivery
                .With()
                    .Attribute("Class", "Parameter")
                    .Attribute("ContactTypes", "Delivery")
                    .Attribute("Status", "Available");
            contactDelivery.With()
                .AddNode(Element.Company)
                    .With()
                    .Attribute("Class", "Parameter")
                    .Attribute("OrganizationName", string.IsNullOrEmpty(_item.ShipTo.Business) ? _order.BillTo.Business : _item.ShipTo.Business)
                    .AddNode(Element.OrganizationalUnit)
                        .With()
                        .Attribute("OrganizationalUnit", _order.OrderedBy.UserSiteCust != null ? _order.OrderedBy.UserSiteCust.DepartmentName : "");
            // Both names are chosen by whether the ship-to first name is empty. For example,
            // ship-to "Ann" with an empty last name gives FamilyName "", not the ordering user's
            // last name.
            contactDelivery.With()
                .AddNode(Element.Person)
                    .With()
                    .Attribute("FirstName", string.IsNullOrEmpty(_item.ShipTo?.FirstName) ? _order.OrderedBy.FirstName : _item.ShipTo?.FirstName)
                    .Attribute("FamilyName", string.IsNullOrEmpty(_item.ShipTo?.FirstName) ? _order.OrderedBy.LastName : _item.ShipTo?.LastName);
            // The three address lines are joined with single spaces and only the ends are trimmed,
            // so "1 Main", "" and "Apt 2" give "1 Main  Apt 2" with a double space.
            contactDelivery.With()
                .AddNode(Element.Address)
                    .With()
                    .Attribute("Street", string.Format("{0} {1} {2}", _item.ShipTo.Address1, _item.ShipTo.Address2, _item.ShipTo.Address3).Trim())
                    .Attribute("City", _item.ShipTo.City)
                    .Attribute("PostalCode", _item.ShipTo.Postal)
                    .Attribute("Country", _item.ShipTo.Country);
            // The phone comes from ship-to, then from the ordering user, and otherwise is "".
            contactDelivery.With()
                .AddNode(Element.ComChannel)
                    .With()
                    .Attribute("Locator", string.IsNullOrEmpty(_item.ShipTo.Phone) ? (string.IsNullOrEmpty(_order.OrderedBy.Phone) ? "" : _order.OrderedBy.Phone) : _item.ShipTo.Phone)
                    .Attribute("ChannelType", "Phone");
            contactDelivery.With()
                .AddNode(Element.ComChannel)
                .With()
                    .Attribute("Locator", string.IsNullOrEmpty(_item.ShipTo.Email) ? (string.IsNullOrEmpty(_order.OrderedBy.Email) ? "" : _order.OrderedBy.Email) : _item.ShipTo.Email)
                    .Attribute("ChannelType", "Email");
            // CustomerInfo refers to the delivery contact through a ContactRef whose rRef is the
            // contact's ID attribute, or empty if it has none.
            if (contactDelivery != null)
                customerInfo.With()
                    .AddNode(Element.ContactRef)
                        .With().Attribute("rRef", contactDelivery.Element.GetAttributeValueOrEmpty("ID"));
            // The billing contact is built from the bill-to record. Only the phone and e-mail fall
            // back to the ordering user.
            var contactBilling = jdfIntent
                .WithInput()
                    .Contact();

            contactBilling
                .With()
                    .Attribute("Class", "Parameter")
                    .Attribute("ContactTypes", "Billing")
                    .Attribute("Status", "Available");
            contactBilling
                .With()
                    .AddNode(Element.Company)
                        .With()
                            .Attribute("Class", "Parameter")
                            .Attribute("OrganizationName", _order.BillTo.Business);
            contactBilling
                .With()
                    .AddNode(Element.Person)
                        .With()
                            .Attribute("FirstName", _order.BillTo.FirstName)
                            .Attribute("FamilyName", _order.BillTo.LastName);
            contactBilling
                .With()
                    .AddNode(Element.Address)
                        .With()
                            .Attribute("Street", string.Format("{0} {1} {2}", _order.BillTo.Address1, _order.BillTo.Address2, _order.BillTo.Address3).Trim())
                            .Attribute("City", _order.BillTo.City)
                            .Attribute("PostalCode", _order.BillTo.Postal)
                            .Attribute("Country", _order.BillTo.Country);
            contactBilling
                .With()
                    .AddNode(Element.ComChannel)
                        .With()
                            .Attribute("Locator", string.IsNullOrEmpty(_order.BillTo.Phone) ? (string.IsNullOrEmpty(_order.OrderedBy.Phone) ? "" : _order.OrderedBy.Phone) : _order.BillTo.Phone)
                            .Attribute("ChannelType", "Phone");
            contactBilling
                .With()
                    .AddNode(Element.ComChannel)
                        .With()
                            .Attribute("Locator", string.IsNullOrEmpty(_order.BillTo.Email) ? (string.IsNullOrEmpty(_order.OrderedBy.Email) ? "" : _order.OrderedBy.Email) : _order.BillTo.Email)
                            .Attribute("ChannelType", "Email");
            // CustomerInfo refers to the billing contact in the same way as the delivery contact.
            if (contactBilling != null)
                customerInfo.With()
                    .AddNode(Element.ContactRef)
                        .With()
                            .Attribute("rRef", contactBilling.Element.GetAttributeValueOrEmpty("ID"));
            ResourceNodeBuilder contactAuthor = null;
            var author_firstname = GetItemAttributeValue("jdf_author_firstname", "");
            var author_familyname = GetItemAttributeValue("jdf_author_familyname", "");
            // An author contact is emitted only when both names are set. Each name is passed
            // through ConvertToNMTOKEN, so "Anne Marie" and "Smith" give DescriptiveName
            // "Anne-Marie-Smith".
            if (!string.IsNullOrEmpty(author_firstname) && !string.IsNullOrEmpty(author_familyname))
            {
                contactAuthor = jdfIntent
                    .WithInput()
                    .Contact();
                contactAuthor
                    .With()
                        .Attribute("Class", "Parameter")
                        .Attribute("ContactTypes", "Author")
                        .Attribute("Status", "Available")
                    .AddNode(Element.Person)
                        .With()
                            .Attribute("Class", "Parameter")
                            .Attribute("DescriptiveName", ConvertToNMTOKEN(string.Format("{0} {1}", author_firstname, author_familyname)))
                            .Attribute("FamilyName", ConvertToNMTOKEN(string.Format("{0}", author_familyname)))
                            .Attribute("FirstName", ConvertToNMTOKEN(string.Format("{0}", author_firstname)));
            }
            if (contactAuthor != null)
                customerInfo.With()
                    .AddNode(Element.ContactRef)
                        .With()
                            .Attribute("rRef", contactAuthor.Element.GetAttributeValueOrEmpty("ID"));

            // CoverApplicationParams is always added, carrying only its Class attribute.
            var coverApplication = jdfIntent
                .WithInput()
                    .CoverApplicationParams();
            coverApplication
                .With()
                    .Attribute("Class", "Parameter");
            var shippingMethod = GetItemAttributeValue("jdf_delivery_method", "");
            // DeliveryParams depends on the shipping service name, not on jdf_delivery_method. A
            // delivery method set without a service name adds nothing. The comment ID is "CM_"
            // followed by 32 hex digits from a fresh Guid, so it differs on every run.
            if (!String.IsNullOrEmpty(_item.ShippingMethod.ServiceName))
            {
                var deliveryParams = jdfIntent.WithInput().DeliveryParams();
                deliveryParams
                    .With()
                        .Attribute("Class", "Parameter")
                        .Attribute("Status", "Available")
                        .AddNode(Element.Comment)
                            .With()
                                .Attribute("ID", "CM_" + Guid.NewGuid().ToString("N")).Element.Value = _item.ShippingMethod.ServiceName;
                if (!String.IsNullOrEmpty(shippingMethod))
                    deliveryParams.With().Attribute("Method", shippingMethod);
            }
            var deviceID = GetItemAttributeValue("jdf_deviceid", "");
            // A Device resource exists only when jdf_deviceid has a value.
            if (!String.IsNullOrEmpty(deviceID))
            {
                var device = jdfIntent.WithInput().Device();
                device.With()
                    .Attribute("Class", "Implementation")
                    .Attribute("DeviceID", deviceID)
                    .Attribute("Status", "Available");
            }



            // Maps keys "media1", "media2" and so on to their Media resources, so later parameters
            // can reference them by ID.
            var mediaCollection = new Dictionary<string, ResourceNodeBuilder>();
            //Input Media

            var hasMedia = true;
            var counter = 1;
            // Reads jdf_media1_dimension, jdf_media2_dimension and so on, and stops at the first
            // one that GetPaperType does not recognise. With media1 = A4, media2 = a custom size
            // and media3 = A3, only media1 is created. If media1 is unknown, no Media resources
            // are created at all.
            while (hasMedia)
            {
                var mediaDimension = GetPaperType(GetItemAttributeValue(string.Format("jdf_media{0}_dimension", counter), ""));
                var mediaColor = GetItemAttributeValue(string.Format("jdf_media{0}_color", counter), "White");
                var mediaType = GetItemAttributeValue(string.Format("jdf_media{0}_type", counter), "Paper");
                var mediaWeight = GetItemAttributeValue(string.Format("jdf_media{0}_weight", counter), "65");
                var mediaStatus = GetItemAttributeValue(string.Format("jdf_media{0}_status", counter), "Available");
                if (!string.IsNullOrEmpty(mediaDimension))
                {
                    var inputMedia = jdfIntent
                        .WithInput()
                            .Media();
                    inputMedia
                        .With()
                            .Attribute("Class", "Consumable")
                            .Attribute("Dimension", mediaDimension)
                            .Attribute("MediaColorName", mediaColor)
                            .Attribute("MediaType", mediaType)
                            .Attribute("Status", mediaStatus)
                            .Attribute("Weight", mediaWeight);
                    mediaCollection.Add(string.Format("media{0}", counter), inputMedia);
                    counter++;
                }
                else
                    hasMedia = false;
            }
            //DigitalPrintingParams
            var collate = GetItemAttributeValue("jdf_digitalprintparams_collate", "None");
            var outputbin = GetItemAttributeValue("jdf_digitalprintparams_outputbin", "Stacker");
            var partIDKeys = GetItemAttributeValue("jdf_digitalprintparams_PartIDKeys", "RunIndex");
            var roundIndex = GetItemAttributeValue("jdf_digitalprintparams_roundindex", "");
            // The main media attribute holds only a number, and "media" is prefixed to it. The
            // default "1" selects media1. If the referenced media does not exist, no
            // DigitalPrintingParams is written at all.
            var mainMedia = "media" + GetItemAttributeValue("jdf_digitalprintparams_mainmedia", "1");
            var roundMedia = GetItemAttributeValue("jdf_digitalprintparams_roundMedia", "");
            ResourceNodeBuilder mainMediaNode = null;
            ResourceNodeBuilder roundMediaNode = null;
            if (mediaCollection.TryGetValue(mainMedia.ToLower(), out mainMediaNode))
            {
                var digitalPrintParams = jdfIntent
                    .WithInput()
                        .DigitalPrintingParams();
                digitalPrintParams
                    .With()
                        .Attribute("Class", "Implementation")
                        .Attribute("Collate", collate)
                        .Attribute("OutputBin", outputbin)
                        .Attribute("PartIDKeys", partIDKeys)
                        .Attribute("Status", "Available")
                    .AddNode(Element.MediaRef)
                        .With()
                            .Attribute("rRef", mainMediaNode.Element.GetAttributeValueOrNull("ID"));
                // Unlike the main media, jdf_digitalprintparams_roundMedia must hold the full key,
                // such as "media2". A nested DigitalPrintingParams with a RoundIndex and MediaRef
                // is added only when that key exists and a round index is set.
                if (mediaCollection.TryGetValue(roundMedia.ToLower(), out roundMediaNode) && !string.IsNullOrEmpty(roundIndex))
                    digitalPrintParams
                        .With()
                            .AddNode(Element.DigitalPrintingParams)
                                .With()
                                    .Attribute("RoundIndex", roundIndex)
                                    .AddNode(Element.MediaRef)
                                        .With()
                                            .Attribute("rRef", roundMediaNode.Element.GetAttributeValueOrNull("ID"));
            }

            //ExposedMediaParams
            var holetype = GetItemAttributeValue("jdf_exposedmedia_holetype", "");
            var holenumber = GetItemAttributeValue("jdf_exposedmedia_holeNumber", "");
            // HoleType goes on the nested Media, while HoleNumber is set on the ExposedMedia
            // resource itself. It is set only when the hole type is "explicit", compared
            // case-insensitively.
            if (!string.IsNullOrEmpty(holetype))
            {
                var exposedMediaParams = jdfIntent.WithInput().ExposedMedia();
                exposedMediaParams.With()
                    .Attribute("Class", "Handling")
                    .Attribute("Status", "Available")
                .AddNode(Element.Media)
                    .With()
                        .Attribute("Class", "Consumable")
                        .Attribute("HoleType", holetype);
                if (holetype.Equals("explicit", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(holenumber))
                    exposedMediaParams.With().Attribute("HoleNumber", holenumber);
            }

            var folding = GetItemAttributeValue("jdf_folding", "");
            if (!string.IsNullOrEmpty(folding))
            {
                // The fold catalog value is copied as given, for example "F4-1".
                var foldingParams = jdfIntent.WithInput().FoldingParams();
                foldingParams.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("FoldCatalog", folding)
                    .Attribute("Status", "Available");
            }

            // GluingParams is always added, carrying only Class and Status.
            var gluingParams = jdfIntent.WithInput().GluingParams();
            gluingParams.With()
                .Attribute("Class", "Parameter")
                .Attribute("Status", "Available");


            var holeType = GetItemAttributeValue("jdf_holetype", "");
            var holeNumber = GetItemAttributeValue("jdf_holeNumber", "");
            // Driven by jdf_holetype and jdf_holeNumber, which are separate keys from the
            // jdf_exposedmedia_ ones above.
            if (!string.IsNullOrEmpty(holeType))
            {
                var holeMakingParams = jdfIntent.WithInput().HoleMakingParams();
                holeMakingParams.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("HoleType", holeType)
                    .Attribute("Status", "Available");
                if (holeType.Equals("explicit", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(holeNumber))
                    holeMakingParams.With().Attribute("HoleNumber", holeNumber);
            }

            var layoutElement = GetItemAttributeValue("jdf_layoutelement", "");
            // The LayoutElement is always created and kept in the field. An optional FileSpec from
            // jdf_layoutelement comes first; the Process methods append further FileSpecs after
            // it.
            _layoutElementNode = jdfIntent.WithInput()
                    .LayoutElement();
            _layoutElementNode.With()
                .Attribute("Class", "Parameter")
                .Attribute("Status", "Available");
            if (!string.IsNullOrEmpty(layoutElement))
            {
                _layoutElementNode.With()
                    .AddNode(Element.FileSpec)
                        .With()
                            .Attribute("Class", "Parameter")
                            .Attribute("URL", layoutElement);
            }


            //LayoutPreparationParams
            var foldCatalog = GetItemAttributeValue("jdf_layout_foldcatalog", "F4-1");
            var sides = GetItemAttributeValue("jdf_layout_sides", "TwoSidedFlipY");
            var presentationdirection = GetItemAttributeValue("jdf_layout_presentationdirection", "FoldCatalog");
            var sizepolicy = GetItemAttributeValue("jdf_layout_sizepolicy", "ReduceToFit");
            var mediaid = GetItemAttributeValue("jdf_layout_mediaid", "");
            ResourceNodeBuilder flatMedia = null;
            ResourceNodeBuilder layoutPrepNode = jdfIntent.WithInput().LayoutPreparationParams();
                layoutPrepNode.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("Status", "Available")
                    .Attribute("FoldCatalog", foldCatalog)
                    .Attribute("Sides", sides)
                    .Attribute("PresentationDirection", presentationdirection)
                .AddNode(Element.PageCell)
                    .With()
                    .AddNode(Element.FitPolicy)
                        .With()
                            .Attribute("Class", "Parameter")
                            .Attribute("SizePolicy", sizepolicy);
                // jdf_layout_mediaid must hold a full key such as "media1"; the empty default
                // matches nothing, so no MediaRef is added. The MediaRef is inserted as raw XML
                // into the first PageCell child.
                if (mediaCollection.TryGetValue(mediaid.ToLower(), out flatMedia))
                {
                    layoutPrepNode.Element.Element(Element.PageCell)
                        .Add(new XElement(Element.MediaRef, new XAttribute("rRef", flatMedia.Element.GetAttributeValueOrNull("ID"))));
                }

            //RunList
            var npages = GetItemAttributeValue("jdf_runlist_npages", "");
                // NPage is written even when jdf_runlist_npages is empty.
                var runList = jdfIntent.WithInput().RunList();
                runList.With()
                    .Attribute("NPage", npages)
                    .Attribute("Status", "Available");
                // Links the run list to the LayoutElement that receives the FileSpecs, by that
                // resource's ID.
                if (_layoutElementNode != null)
                    runList.With()
                        .AddNode(Element.LayoutElementRef)
                            .With()
                                .Attribute("rRef", _layoutElementNode.Element.GetAttributeValueOrNull("ID"));
            return jdfIntent.Ticket;
        }

        /// <summary>
        /// Maps a paper name, trimmed and compared case-insensitively, to "width height" in points;
        /// for example, LETTER gives 612 x 792, which is 8.5 x 11 inches at 72 points per inch. Any
        /// other name returns "", and that empty result ends the media loop in CreateJdfTicket.
        /// </summary>
        private string GetPaperType(String paper)
        {
            switch (paper.ToUpper().Trim())
            {
                case "A0":
                    return "2383.9344 3370.392";
                case "A1":
                    return "1683.7776 2383.9344";
                case "A2":
                    return "1190.5488 1683.7776";
                case "A3":
                    return "1190.5488 841.8888";
                case "A4":
                    return "595.2744 841.8888";
                case "A5":
                    return "595.2744 419.5296";
                case "LETTER":
                    return "612 792";
                case "LEGAL":
                    return "612 1008";
                case "LEDGER":
                    return "1224 792";
                case "FOOLSCAP":
                    return "1224 972";
                case "EXECUTIVE":
                    return "756 522";
                case "COMMERCIAL":
                    return "595.2744 765";
                case "STATEMENT":
                    return "612 396";
                default:
                    return "";
            }
        }
        #endregion
    }
}
