/*
 * Builds a JDF intent ticket for one order item for Canon Prisma Direct and saves it as a .JDF
 * file in the given folder. The constructor works out the output path from the order number, item
 * sequence and cleaned item name, then builds the whole ticket at once in CreateJdfTicket.
 * CreateJdfTicket also keeps the resource builder and the RunList resource in fields.
 * ProcessGeneratedFile, ProcessProductAsset and ProcessUploadedFile use those fields to add one
 * LayoutElement input and one numbered RunList part for each source file, sharing one run counter.
 * The ticket is written by ProcessUploadedFile after it adds its runs and again by
 * ExecutionFinished, and each write overwrites the file.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using FluentJdf.LinqToJdf;
using FluentJdf.LinqToJdf.Builder.Jdf;
using Infrastructure.Container.CastleWindsor;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    /// <summary>
    /// This is the control file generator for Canon Prisma Direct JDF
    /// </summary>
    public class CanonPrismaDirectJDFControlFileGenerator : IControlFileGenerator
    {
        #region Variables

        /// <summary>
        /// Only formats the Price and FinalCost comments; the currency symbol comes from the site's
        /// culture instead.
        /// </summary>
        private readonly CultureInfo _culture;
        private readonly OrderInfo _order;
        private readonly OrderInfoItem _item;
        private readonly ProductData _product;
        private readonly Site _site;
        /// <summary>
        /// Built once in the constructor; later calls change it through _jdfResourceBuilder and
        /// _runlist, which point into this same ticket.
        /// </summary>
        private readonly Ticket _jdfTicket;
        /// <summary>
        /// Bound to the "oce" prefix on the JDF root and used to qualify the accounting attributes
        /// on CustomerInfo.
        /// </summary>
        private readonly string OCENameSpace = "http://www.oce.com/JDF_Extension/1_00";

        /// <summary>
        /// Assigned in CreateJdfTicket, which the constructor calls, so it is set before any public
        /// method runs.
        /// </summary>
        private IJdfNodeBuilder _jdfResourceBuilder;
        /// <summary>
        /// The RunList input resource; every source file processed later adds a child RunList part
        /// under it.
        /// </summary>
        private ResourceNodeBuilder _runlist;

        #endregion

        #region Constructor

        /// <summary>
        /// The fields must be assigned before CreateJdfTicket runs, because it reads the order,
        /// item, product and site.
        /// </summary>
        public CanonPrismaDirectJDFControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, CultureInfo culture, Site siteinfo)
        {
            _culture = culture;
            _order = order;
            _item = item;
            _product = product;
            _site = siteinfo;

            var itemname = item.ItemName;
            if (!string.IsNullOrEmpty(itemname))
            {
                // Removes line breaks, tabs, quotes, colons and pipes, then drops any other
                // character that is invalid in a file name, so "Flyer: A5\n" becomes "Flyer A5".
                itemname = itemname.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("\t", string.Empty).Replace("\"", string.Empty).Replace(":", string.Empty).Replace("|", "");
                itemname = string.Concat(itemname.Split(System.IO.Path.GetInvalidFileNameChars())).Trim();
            }

            // For order 1234, sequence 2 and item "Flyer A5" the path ends in "1234-2-Flyer
            // A5.JDF"; an empty or null item name gives "1234-2-.JDF".
            ControlFilePath = System.IO.Path.Combine(controlFilePath, $"{order.OrderNumber}-{item.Seq}-{itemname}.JDF");

            // Any error from configuring FluentJdf or reading order data is raised here, from the
            // constructor.
            _jdfTicket = CreateJdfTicket();
        }

        #endregion

        #region IControlFileGenerator Members

        public bool RenameFiles => false;

        public ControlFileType Type => ControlFileType.CanonPrismaDirectJDF;

        /// <summary>
        /// Gets the control file path.
        /// </summary>
        /// <value>The control file path.</value>
        public string ControlFilePath { get; }

        public bool SkipFileDownload => false;

        /// <summary>
        /// Proof files add nothing to the ticket.
        /// </summary>
        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {
            
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, space, "_" and "-", then turns spaces into hyphens.
        /// </summary>
        private string ConvertToNMTOKEN(string source)
        {
            // For example "Flyer (A5) 2x" loses the brackets and becomes "Flyer-A5-2x".
            var regex = new Regex("[^a-zA-Z0-9 _-]");
            return regex.Replace(source, string.Empty).Replace(" ", "-");
        }

        /// <summary>
        /// Turns a URL into a bare file name. If the URL passes through Handler.ashx, it joins the
        /// part before the marker with the URL-decoded path argument and path-encodes the result
        /// before parsing it. Text after a second occurrence of the marker is dropped. The Uri
        /// constructor throws on a relative URL.
        /// </summary>
        private string PreventHandlerURL(string url)
        {
            if (url.Contains("/Handler.ashx?path="))
            {
                var urlparts = url.Split(new[] { "/Handler.ashx?path=" }, StringSplitOptions.None);

                url = urlparts[0] + System.Web.HttpUtility.UrlDecode(urlparts[1]);

                url = System.Web.HttpUtility.UrlPathEncode(url);
            }

            var uri = new Uri(url);
            return System.IO.Path.GetFileName(uri.LocalPath);
        }

        /// <summary>
        /// Shared by all three Process methods and never reset, so run numbers keep rising across
        /// calls: two files in one call and one in the next give Runs 1, 2 and 3.
        /// </summary>
        int runNumber = 1;

        /// <summary>
        /// Processes the generated file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="generatedFileNames">Names of the generated files.</param>
        /// <param name="sourceFiles">The source file passed as parameter.</param>
        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            // Nothing is added unless at least one generated file name exists. Even then only the
            // entries of sourceFiles become runs, not the file argument.
            if (generatedFileNames.Length > 0)
            {

                foreach (var sourceFile in sourceFiles)
                {
                    // Each call creates a new LayoutElement input. Its ID is read back below, so
                    // the RunList link is only as good as the ID the builder assigned; with no ID
                    // the rRef is empty.
                    var inputNode = _jdfResourceBuilder.WithInput().LayoutElement();
                    inputNode.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("Status", "Available")
                    .AddNode(FluentJdf.LinqToJdf.Element.FileSpec)
                    .With()
                    .Attribute("MimeType", "application/pdf")
                    .Attribute("URL", sourceFile ?? "");

                    // Adds a RunList part that carries the current run number and points at the
                    // LayoutElement just created.
                    _runlist.AddNode(FluentJdf.LinqToJdf.Element.RunList)
                        .With()
                        .Attribute("Run", runNumber.ToString())
                        .AddNode(FluentJdf.LinqToJdf.Element.LayoutElementRef)
                        .With()
                        .Attribute("rRef", inputNode.Element.GetAttributeValueOrEmpty("ID"));

                    runNumber++;
                }
            }
        }

        /// <summary>
        /// Processes the product asset.
        /// </summary>
        /// <param name="asset">The asset</param>
        /// <param name="generatedFileNames">Names of the generated files.</param>
        /// <param name="sourceFiles">The source file passed as parameter.</param>
        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            // Same steps as ProcessGeneratedFile, with the same shared run counter; the asset
            // argument is not written into the ticket.
            if (generatedFileNames.Length > 0)
            {

                foreach (var sourceFile in sourceFiles)
                {
                    var inputNode = _jdfResourceBuilder.WithInput().LayoutElement();
                    inputNode.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("Status", "Available")
                    .AddNode(FluentJdf.LinqToJdf.Element.FileSpec)
                    .With()
                    .Attribute("MimeType", "application/pdf")
                    .Attribute("URL", sourceFile ?? "");

                    _runlist.AddNode(FluentJdf.LinqToJdf.Element.RunList)
                        .With()
                        .Attribute("Run", runNumber.ToString())
                        .AddNode(FluentJdf.LinqToJdf.Element.LayoutElementRef)
                        .With()
                        .Attribute("rRef", inputNode.Element.GetAttributeValueOrEmpty("ID"));

                    runNumber++;
                }
            }
        }

        /// <summary>
        /// Processes the uploaded file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="generatedFileNames">Names of the generated files.</param>
        /// <param name="sourceFiles">The source file passed as parameter.</param>
        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            // Same steps as the other Process methods, but this one also saves the ticket after
            // adding its runs.
            if (generatedFileNames.Length > 0)
            {
                foreach (var sourceFile in sourceFiles)
                {
                    var inputNode = _jdfResourceBuilder.WithInput().LayoutElement();
                    inputNode.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("Status", "Available")
                    .AddNode(FluentJdf.LinqToJdf.Element.FileSpec)
                    .With()
                    .Attribute("MimeType", "application/pdf")
                    .Attribute("URL", sourceFile ?? "");

                    _runlist.AddNode(FluentJdf.LinqToJdf.Element.RunList)
                        .With()
                        .Attribute("Run", runNumber.ToString())
                        .AddNode(FluentJdf.LinqToJdf.Element.LayoutElementRef)
                        .With()
                        .Attribute("rRef", inputNode.Element.GetAttributeValueOrEmpty("ID"));

                    runNumber++;
                }

                // Saves only when generated files exist; ExecutionFinished writes again later, so
                // the final file includes runs added after this point.
                System.IO.File.WriteAllText(ControlFilePath, _jdfTicket.ToString());
            }
        }

        /// <summary>
        /// Nothing is recorded per processed order item.
        /// </summary>
        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        {
        }

        /// <summary>
        /// Writes the final ticket with every run added so far and returns null instead of a list
        /// of files.
        /// </summary>
        public string[] ExecutionFinished(Guid executionID)
        {
            System.IO.File.WriteAllText(ControlFilePath, _jdfTicket.ToString());
            return null;
        }

        #endregion

        #region functions

        /// <summary>
        /// Looks up a ticket setting case-insensitively, first in the item's pricing parameters and
        /// then in the product's attributes, taking the first match in each. An empty item value
        /// falls through to the product: item jdf_cover "" with product "Front" gives "Front". The
        /// default is used only when the product has no match, so an empty product value returns
        /// "".
        /// </summary>
        private string GetItemAttributeValue(string key, string defaultValue = "")
        {
            string result = null;

            if (_item.PricingParameters.Attributes != null && _item.PricingParameters.Attributes.Count > 0)
            {
                result = Convert.ToString(_item.PricingParameters.Attributes.Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Value).FirstOrDefault());
            }

            if (string.IsNullOrEmpty(result))
            {
                result = _product.Attributes.Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => x.AttributeValue)
                    .FirstOrDefault();
            }
            return result ?? defaultValue;
        }

        #endregion

        private Ticket CreateJdfTicket()
        {
            try
            {
                // The container must be set up before the FluentJdf settings are read and reset,
                // so every ticket starts from library defaults.
                Infrastructure.Core.Configuration.Settings.UseCastleWindsor();

                var config = FluentJdf.Configuration.FluentJdfLibrary.Settings;

                // Reset Settings to Default.
                config.ResetToDefaults();
            }
            catch (Exception ex)
            {
                // The original exception is replaced by a plain Exception whose message joins the
                // original message, the inner exception text and the stack trace.
                throw new Exception(ex.Message + ex.InnerException + ex.StackTrace);
            }

            XNamespace oceNs = OCENameSpace;
            // Uses the site's culture, not the constructor's culture, to choose the region for the
            // currency code.
            var culture = new CultureInfo(_site.Culture);
            var itemname = _item.ItemName;
            // When the item has no name, the product name becomes the ticket's DescriptiveName,
            // cleaned by ConvertToNMTOKEN.
            if(string.IsNullOrEmpty(itemname))
            {
                itemname = _product.ProductName;
            }
            _jdfResourceBuilder = Ticket.CreateIntent();
            // Sets the root's namespace, name, process types and status, with the order number as
            // JobID and the item sequence as JobPartID.
            _jdfResourceBuilder.Ticket.Root.AddNamespace("oce", OCENameSpace)
                                    .SetDescriptiveName(ConvertToNMTOKEN(itemname))
                                    .SetJobPartId(null)
                                    .SetJdfType("Combined")
                                    .SetTypeAndTypes(new[] {
                                        "LayoutPreparation",
                                        "Imposition",
                                        "Interpreting",
                                        "Rendering",
                                        "DigitalPrinting" })
                                    .SetStatus(JdfStatus.Waiting)
                                    .SetVersion("1.3")
                                    .SetJobId(_order.OrderNumber.ToString())
                                    .SetJobPartId(_item.Seq.ToString())
                                    .SetAttributeValue("Type", "ProcessGroup");


            // RegionInfo needs a specific culture: "en-US" gives "USD" for the Currency comment,
            // while a neutral culture has no region.
            var regionInfo = new RegionInfo(culture.LCID);

            // Order 1234, sequence 2, product "Flyer" and notes "Rush" give "1234-2 Flyer <long
            // date>. Rush". The date uses the current thread culture, and a missing delivery date
            // leaves its slot empty.
            var instructions = string.Format("{0}-{1} {2} {3}. {4}", _order.OrderNumber,
                                                                         _item.Seq,
                                                                         _item.ProductName ?? _item.ItemName,
                                                                         _item.RequestedDelivery?.ToLongDateString(),
                                                                         _item.Notes);

            _jdfResourceBuilder.AddComment("Instruction", instructions);
            _jdfResourceBuilder.AddComment("oce:TicketVersion", "4.0");
            _jdfResourceBuilder.AddComment("Currency", regionInfo.ISOCurrencySymbol);
            // Rounds to two places with banker's rounding and formats with the constructor's
            // culture, so 12.345 becomes "12.34", or "12,34" under a comma-decimal culture.
            _jdfResourceBuilder.AddComment("Price", Math.Round((decimal)_item.Price, 2).ToString(_culture));
            _jdfResourceBuilder.AddComment("FinalCost", Math.Round(_item.Total, 2).ToString(_culture));
            // Written as "True" or "False".
            _jdfResourceBuilder.AddComment("IsOrderPaid", _item.IsPaid.ToString());

            // "None" is written when no cover is set on the item or the product.
            var covers = GetItemAttributeValue("jdf_cover", "None");

            _jdfResourceBuilder.AddComment("oce:Covers", covers ?? "None");


            var role = GetItemAttributeValue("jdf_employee_role");
            var familyname = GetItemAttributeValue("jdf_employee_familyname");
            var firstname = GetItemAttributeValue("jdf_employee_firstname");

            // The Employee node is added only when role, family name and first name are all set.
            if (!string.IsNullOrEmpty(role) && !string.IsNullOrEmpty(familyname) && !string.IsNullOrEmpty(firstname))
            {
                _jdfResourceBuilder.RootJdfNode.AddNode(Element.NodeInfo).AddNode(Element.Employee)
                        .With()
                        .Attribute("Class", "Implementation")
                        .Attribute("Roles", role)
                        .AddNode(Element.Person)
                        .With()
                        .Attribute("Class", "Parameter")
                        .Attribute("FirstName", firstname)
                        .Attribute("FamilyName", familyname);
            }

            var contacttype = GetItemAttributeValue("jdf_approval_contacttype");
            var channelType = GetItemAttributeValue("jdf_approval_channeltype");
            var locator = GetItemAttributeValue("jdf_approval_locator");

            // The approver email comes from the item's first approval; the jdf_approval_locator
            // attribute is used while the item has no approval with an approver.
            if (!string.IsNullOrEmpty(contacttype) && !string.IsNullOrEmpty(channelType) && !string.IsNullOrEmpty(locator))
            {
                // The channel type setting only decides whether this block is written; the
                // ComChannel is always written as Email.
                var approval = _item.Approvals?.FirstOrDefault();
                var approvalNode = _jdfResourceBuilder.WithInput().ApprovalParams();
                approvalNode.With()
                             .Attribute("Class", "Parameter")
                             .Attribute("Status", "Available");

                approvalNode.With().AddNode(Element.ApprovalPerson)
                    .AddNode(Element.Contact)
                        .With()
                        .Attribute("Class", "Parameter")
                        .Attribute("ContactTypes", contacttype)
                        .AddNode(Element.ComChannel)
                        .With()
                        .Attribute("ChannelType", "Email")
                        .Attribute("Class", "Parameter")
                        .Attribute("Locator", approval?.ApproverUser?.Email ?? locator);
            }

            var processColorModel = GetItemAttributeValue("jdf_processcolormodel", "");

            // ColorantControl is added only when a process color model is configured.
            if (!string.IsNullOrEmpty(processColorModel))
            {
                _jdfResourceBuilder.WithInput().ColorantControl()
                .With()
                .Attribute("Class", "Parameter")
                .Attribute("ProcessColorModel", processColorModel)
                .Attribute("Status", "Available");
            }

            // A NodeInfo input is always added, whatever the settings.
            _jdfResourceBuilder.WithInput().NodeInfo()
                .With()
                .Attribute("Class", "Parameter")
                .Attribute("Status", "Available");

            var billingcode = GetItemAttributeValue("jdf_billingcode");
            var accountingcostcenter = GetItemAttributeValue("jdf_accountingcostcenter");
            var accountingcustominformation = GetItemAttributeValue("jdf_accountingcustominformation");

            var customerNode = _jdfResourceBuilder.WithInput().CustomerInfo();
            // CustomerID uses the login, or the email when the login is null, plus " (AWI)", so
            // login "buyer1" gives "buyer1 (AWI)".
            customerNode.With()
                .Attribute("Status", "Available")
                .Attribute("Status", "Available")
                .Attribute("CustomerJobName", _item.ProductName ?? _item.ItemName)
                .Attribute("CustomerID", (_order.OrderedBy.Login ?? _order.OrderedBy.Email) + " (AWI)")
                .Attribute(oceNs + "AccountingCostCenter", accountingcostcenter)
                .Attribute(oceNs + "AccountingCustomInformation", accountingcustominformation);

            // The bill-to email takes priority; jdf_billingcode is used only when that email is
            // null, not when it is empty.
            customerNode.With()
                .Attribute("BillingCode", ( _order.BillTo.Email ?? billingcode ));

            // The first ContactRef under CustomerInfo is the fixed "AWI" reference, added before
            // the delivery and billing references.
            if (customerNode!=null)
            {
                customerNode.With().AddNode(Element.ContactRef)
                .With().Attribute("rRef", "AWI");
            }

            // A Company element is added only when the bill-to address has a business name.
            if(!string.IsNullOrEmpty(_order.BillTo.Business))
            {
                customerNode.With().AddNode(Element.Company)
                .With()
                .Attribute("Class", "Parameter")
                .Attribute("OrganizationName", _order.BillTo.Business);
            }

            //DELIVERY
            var deliveryNode = _jdfResourceBuilder.WithInput().Contact();
            // Delivery contact data comes from the item's ship-to address, falling back to the
            // bill-to address or the ordering user where a field is empty.
            deliveryNode.With()
                .Attribute("Class", "Parameter")
                .Attribute("ContactTypes", "Delivery")
                .Attribute("Status", "Available");
                
            // An empty ship-to business falls back to the bill-to business; the department is
            // empty when the user has no site customer record.
            deliveryNode.With()
                .AddNode(Element.Company)
                    .With()
                        .Attribute("Class", "Parameter")
                        .Attribute("OrganizationName", string.IsNullOrEmpty(_item.ShipTo.Business) ? _order.BillTo.Business : _item.ShipTo.Business)
                        .AddNode(Element.OrganizationalUnit).With().Attribute("OrganizationalUnit", _order.OrderedBy.UserSiteCust != null ? _order.OrderedBy.UserSiteCust.DepartmentName : "");

            // Both names depend on the ship-to first name: if it is empty, first and family name
            // both come from the ordering user.
            deliveryNode.With()
                .AddNode(Element.Person)
                .With()
                    .Attribute("FirstName", string.IsNullOrEmpty(_item.ShipTo?.FirstName) ? _order.OrderedBy.FirstName: _item.ShipTo?.FirstName)
                    .Attribute("FamilyName", string.IsNullOrEmpty(_item.ShipTo?.FirstName) ? _order.OrderedBy.LastName : _item.ShipTo?.LastName);

            // Joins the three address lines with spaces and trims the ends; an empty middle line
            // leaves a double space, as in "1 Main St  Unit 4".
            deliveryNode.With()
                .AddNode(Element.Address)
                .With()
                    .Attribute("Street", (_item.ShipTo.Address1 + " " + _item.ShipTo.Address2 + " " + _item.ShipTo.Address3).Trim())
                    .Attribute("City", _item.ShipTo.City)
                    .Attribute("PostalCode", _item.ShipTo.Postal)
                    .Attribute("Country", _item.ShipTo.Country);

            // Uses the ship-to phone, then the ordering user's phone, then an empty string.
            deliveryNode.With()
                .AddNode(Element.ComChannel)
                .With()
                    .Attribute("Locator", string.IsNullOrEmpty(_item.ShipTo.Phone) ? string.IsNullOrEmpty(_order.OrderedBy.Phone) ? "" : _order.OrderedBy.Phone : _item.ShipTo.Phone)
                    .Attribute("ChannelType", "Phone");

            deliveryNode.With()
                .AddNode(Element.ComChannel)
                .With()
                    .Attribute("Locator", string.IsNullOrEmpty(_item.ShipTo.Email) ? string.IsNullOrEmpty(_order.OrderedBy.Email) ? "" : _order.OrderedBy.Email : _item.ShipTo.Email)
                    .Attribute("ChannelType", "Email");

            // Links CustomerInfo to the delivery contact through its generated ID.
            if (deliveryNode != null)
            {
                customerNode.With().AddNode(Element.ContactRef)
                .With().Attribute("rRef", deliveryNode.Element.GetAttributeValueOrEmpty("ID"));
            }


            //BILLING
            var billingNode = _jdfResourceBuilder.WithInput().Contact();
            // The billing contact is taken from the order's bill-to address, with phone and email
            // falling back to the ordering user.
            billingNode.With()
                .Attribute("Class", "Parameter")
                .Attribute("ContactTypes", "Billing")
                .Attribute("Status", "Available");

            billingNode.With()
                .AddNode(Element.Company)
                .With()
                    .Attribute("Class", "Parameter")
                    .Attribute("OrganizationName", _order.BillTo.Business);

            billingNode.With()
                .AddNode(Element.Person)
                .With()
                    .Attribute("FirstName", _order.BillTo.FirstName)
                    .Attribute("FamilyName", _order.BillTo.LastName);

            billingNode.With()
                .AddNode(Element.Address)
                .With()
                    .Attribute("Street", (_order.BillTo.Address1 + " " + _order.BillTo.Address2 + " " + _order.BillTo.Address3).Trim())
                    .Attribute("City", _order.BillTo.City)
                    .Attribute("PostalCode", _order.BillTo.Postal)
                    .Attribute("Country", _order.BillTo.Country);

            billingNode.With()
                .AddNode(Element.ComChannel)
                .With()
                    .Attribute("Locator", string.IsNullOrEmpty(_order.BillTo.Phone) ? string.IsNullOrEmpty(_order.OrderedBy.Phone)? "" : _order.OrderedBy.Phone: _order.BillTo.Phone)
                    .Attribute("ChannelType", "Phone");

            billingNode.With()
                .AddNode(Element.ComChannel)
                .With()
                    .Attribute("Locator", string.IsNullOrEmpty(_order.BillTo.Email) ? string.IsNullOrEmpty(_order.OrderedBy.Email) ? "" : _order.OrderedBy.Email : _order.BillTo.Email)
                    .Attribute("ChannelType", "Email");

            // Links CustomerInfo to the billing contact through its generated ID, after the
            // delivery link.
            if (billingNode != null)
            {
                customerNode.With().AddNode(Element.ContactRef)
                .With().Attribute("rRef", billingNode.Element.GetAttributeValueOrEmpty("ID"));
            }

            // Defaults to "FinalProduct" when neither the item nor the product sets
            // jdf_componenttype.
            var componenttype = GetItemAttributeValue("jdf_componenttype", "FinalProduct");

            // This specifies the final Intent Resource.
            _jdfResourceBuilder.WithOutput().Component()
                .With()
                .Attribute("Status", "Available")
                .Attribute("ComponentType", componenttype);


            // NPage may be written as an empty string when jdf_runlist_npages is not set.
            var nPages = GetItemAttributeValue("jdf_runlist_npages", "");

            // Kept in a field so the Process methods can add one RunList part for each source
            // file.
            _runlist = _jdfResourceBuilder.WithInput()
                         .RunList();
            _runlist.With()
                    .Attribute("NPage", nPages)
                    .Attribute("Status", "Available");

            // Must run after the Component output is added, because it looks up the ComponentLink
            // that output creates.
            var componentLink = _jdfResourceBuilder.Ticket.SelectJDFDescendant("ComponentLink", true);

            // The cast truncates a fractional quantity, so 250.9 becomes "250".
            componentLink.AddOrReplaceAttribute(new XAttribute("Amount", ((int)_item.Quantity).ToString()));

            return _jdfResourceBuilder.Ticket;
        }

        
        /// <summary>
        /// Escapes "&amp;" first so the entities added afterwards are not escaped again: "a&lt;b
        /// &amp; c" becomes "a&amp;lt;b &amp;amp; c". Null or empty input returns an empty string.
        /// </summary>
        private static string EscapeString(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                return message
                    .Replace("&", "&amp;")
                    .Replace("'", "&apos;")
                    .Replace("\"", "&quot;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;");
            }

            return "";
        }
    }
}
