/*
 * Builds one JDF intent ticket per order item and submits it to a print server over JMF. The
 * constructor derives the control file path and builds the whole ticket up front from order, item
 * and product data, leaving the RunList resource open. Each of the three Process calls, for
 * generated files, product assets and uploads, adds one LayoutElement per source PDF and a
 * numbered RunList partition that references it, all sharing one run counter. ExecutionFinished
 * must come last: it writes the ticket to disk, resolves the JMF URL and uploads it, returning
 * error strings instead of throwing. Ticket values come from item pricing attributes first, then
 * product attributes, then defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using FluentJdf.LinqToJdf;
using FluentJdf.LinqToJdf.Builder;
using FluentJdf.LinqToJdf.Builder.Jdf;
using Infrastructure.Container.CastleWindsor;
using static Infrastructure.Core.Configuration;
using FluentJdf.Configuration;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    /// <summary>
    /// One instance serves one order item, because the ticket and the run counter are fields that
    /// fill up across calls.
    /// </summary>
    public class CanonPrismaSyncJDFJMFControlFileGenerator : IControlFileGenerator
    {
        private readonly OrderInfo _order;
        private readonly OrderInfoItem _item;
        private readonly ProductData _product;
        /// <summary>
        /// Root builder of the intent ticket, set in CreateJdfTicket and reused by the Process
        /// methods to add LayoutElement inputs.
        /// </summary>
        private IJdfNodeBuilder _jdfResourceBuilder;
        private readonly Ticket _jdfTicket;
        /// <summary>
        /// The RunList input created at the end of CreateJdfTicket; each source file becomes a
        /// child RunList partition of it, so it must exist before any Process call.
        /// </summary>
        private ResourceNodeBuilder _runlist;

        /// <summary>
        /// Extension namespace URI; it is bound to a prefix on the ticket root and also qualifies
        /// extension attributes and nodes, so both uses must keep the same value.
        /// </summary>
        private readonly string OCENameSpace = "http://www.oce.com/JDF_Extension/1_00";

        public bool RenameFiles => false;

        public ControlFileType Type => ControlFileType.CanonPrismaDirectJDF;

        public bool SkipFileDownload => true;

        public string JMFServer { get; }

        public string ControlFilePath { get; }

        /// <summary>
        /// Next Run value; it starts at 1 and is shared by all three Process methods, so runs
        /// number consecutively across them, e.g. two generated files then one upload give Run 1, 2
        /// and 3.
        /// </summary>
        private int runNumber = 1;

        /// <summary>
        /// The fields must be set before CreateJdfTicket runs at the end, since it reads all three.
        /// </summary>
        public CanonPrismaSyncJDFJMFControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, string serverURL)
        {
            _order = order;
            _item = item;
            _product = product;

           
            // Line breaks, tabs, quotes, colons and pipes are stripped here whatever the
            // platform's invalid-character set is, then the name is trimmed; a null or empty name
            // passes through and formats as an empty string.
            var itemName = item.ItemName;
            if (!string.IsNullOrEmpty(itemName))
            {
                itemName = itemName.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("\t", string.Empty).Replace("\"", string.Empty).Replace(":", string.Empty).Replace("|","").Trim();
            }

            // Only the file name is cleaned, not the folder. Example: order 1001, Seq 2 and item
            // name "Flyer: A|B" become "Flyer AB", giving "1001-2-Flyer AB.jdf" under
            // controlFilePath.
            ControlFilePath = Path.Combine(controlFilePath, CleanName(string.Format("{0}-{1}-{2}.jdf", order.OrderNumber, item.Seq, itemName)));

            JMFServer = serverURL;

            // Building the ticket here means every attribute lookup and the library configuration
            // happen at construction, so any failure surfaces from the constructor.
            _jdfTicket = CreateJdfTicket();
        }

        /// <summary>
        /// Removes each character the platform reports as invalid in file names or paths, one
        /// Replace per character, with nothing substituted; "A/B" becomes "AB" where '/' is
        /// invalid.
        /// </summary>
        private string CleanName(string name)
        {
            string invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            foreach (char invalidChar in invalid)
            {
                name = name.Replace(invalidChar.ToString(), "");
            }
            return name;
        }
        
        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {
        }
        
        /// <summary>
        /// Keeps only ASCII letters, digits, space, "_" and "-", so punctuation such as '.', ','
        /// and '/' is dropped. Spaces then become hyphens.
        /// </summary>
        string ConvertToNMTOKEN(string source)
        {
            Regex nonWords = new Regex("[^a-zA-Z0-9 _-]");
            // Example: "Order 1001-2 Flyer " becomes "Order-1001-2-Flyer-", so a trailing space
            // ends up as a hyphen.
            return nonWords.Replace(source, String.Empty).Replace(" ", "-");
        }

        /// <summary>
        /// For each source PDF, adds a LayoutElement input resource holding a FileSpec with its URL
        /// (empty when null), then a RunList partition whose LayoutElementRef points at that
        /// resource's ID; an empty sourceFiles array adds nothing.
        /// </summary>
        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (sourceFiles.Length > 0)
            {
                foreach (string sourceFile in sourceFiles)
                {
                    var layout = _jdfResourceBuilder.WithInput().LayoutElement();
                    layout.With().Attribute("Class", "Parameter").Attribute("Status", "Available")
                        .AddNode(Element.FileSpec).With().Attribute("MimeType", "application/pdf").Attribute("URL", sourceFile ?? "");
                    // The rRef copies the ID the builder assigned to the new LayoutElement, so the
                    // partition links to the file by reference rather than embedding it.
                    _runlist.AddNode(Element.RunList).With().Attribute("Run", runNumber.ToString()).AddNode(Element.LayoutElementRef).With().Attribute("rRef", layout.Element.GetAttributeValueOrEmpty("ID"));

                    // Advancing after each file keeps Run values unique within the ticket.
                    runNumber++;
                }
            }
        }

        /// <summary>
        /// Same steps as ProcessGeneratedFile, continuing the shared run counter.
        /// </summary>
        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            if (sourceFiles.Length > 0)
            {
                foreach (string sourceFile in sourceFiles)
                {
                    var layout = _jdfResourceBuilder.WithInput().LayoutElement();
                    layout.With().Attribute("Class", "Parameter").Attribute("Status", "Available")
                        .AddNode(Element.FileSpec).With().Attribute("MimeType", "application/pdf").Attribute("URL", sourceFile ?? "");
                    _runlist.AddNode(Element.RunList).With().Attribute("Run", runNumber.ToString()).AddNode(Element.LayoutElementRef).With().Attribute("rRef", layout.Element.GetAttributeValueOrEmpty("ID"));

                    runNumber++;
                }
            }
        }

        /// <summary>
        /// Same steps again for uploaded files; calls may interleave with the other two Process
        /// methods in any order.
        /// </summary>
        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (sourceFiles.Length > 0)
            {
                foreach (string sourceFile in sourceFiles)
                {
                    var layout = _jdfResourceBuilder.WithInput().LayoutElement();
                    layout.With().Attribute("Class", "Parameter").Attribute("Status", "Available")
                        .AddNode(Element.FileSpec).With().Attribute("MimeType", "application/pdf").Attribute("URL", sourceFile ?? "");
                    _runlist.AddNode(Element.RunList).With().Attribute("Run", runNumber.ToString()).AddNode(Element.LayoutElementRef).With().Attribute("rRef", layout.Element.GetAttributeValueOrEmpty("ID"));

                    runNumber++;
                }
            }
        }

        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        {
        }

        /// <summary>
        /// Returns the collected error messages; nothing is written or sent unless the subscriber
        /// permission check passes.
        /// </summary>
        public string[] ExecutionFinished(Guid executionID)
        {
            List<string> errors = new List<string>();

            if (ApplicationContext.CurrentSubscriber.Permissions.CanUseCanon)
            {
                try
                {
                    // The ticket is serialized to disk first because the upload is given the file
                    // path, not the ticket.
                    File.WriteAllText(ControlFilePath, _jdfTicket.ToString());

                    // An item or product "jdf_jmf_url" attribute overrides the server URL passed
                    // to the constructor.
                    var jmfServerURL = GetItemAttributeValue("jdf_jmf_url", JMFServer);

                    errors.AddRange(JDFExtensions.UploadJMF(jmfServerURL, ControlFilePath, _order, _item));
                }
                catch (Exception exc)
                {
                    // Any exception from writing or uploading becomes a single error line; if only
                    // the upload fails, the file written above stays on disk.
                    errors.Add($"JMF: Unable to Proccess Request. {exc.Message}");
                }
            }
            else
            {
                errors.Add("JMF: Subscriber does not have access to Canon JMF Control File");
            }

            return errors.ToArray();
        }

        /// <summary>
        /// Looks up the key case-insensitively in the item's pricing attributes, then, if that
        /// yields null or empty, in the product attributes, and uses defaultValue only when the
        /// product lookup gives null. Example: with no "jdf_cover" anywhere the result is "None",
        /// but a product attribute that is present and empty returns "" rather than the default.
        /// </summary>
        private string GetItemAttributeValue(string key, string defaultValue = "")
        {
            string result = null;
            if (_item.PricingParameters?.Attributes != null)
            {
                if (_item.PricingParameters?.Attributes?.Count > 0)
                {
                    // Keys are compared through ToString, so non-string keys match by their text;
                    // the first match wins.
                    result = Convert.ToString
                    (
                        _item.PricingParameters.Attributes
                        .Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase))
                        .Select(x => x.Value).FirstOrDefault()
                    );
                }
            }

            if (string.IsNullOrEmpty(result))
            {
                result = _product.Attributes
                    .Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => x.AttributeValue).FirstOrDefault();
            }

            return result ?? defaultValue;
        }

        /// <summary>
        /// Builds the complete intent ticket except the file list: root attributes, comments,
        /// customer, contacts, component, media, print, layout and folding parameters, and an empty
        /// RunList. Resources are cross-linked through the IDs the builder assigns.
        /// </summary>
        private Ticket CreateJdfTicket()
        {
            XNamespace ns = OCENameSpace;

            try
            {
                // Library configuration is reset on every ticket creation; a failure is rethrown
                // as a plain Exception whose message joins the original message, the inner
                // exception and the stack trace.
                Settings.UseCastleWindsor();

                FluentJdfLibrary.Settings.ResetToDefaults();
            }
            catch (Exception exc)
            {
                throw new Exception($"{exc.Message}{exc.InnerException}{exc.StackTrace}");
            }

            // Example: order 1001, Seq 2, ProductName null, ItemName "Flyer" and no delivery date
            // give "Order 1001-2 Flyer ", which ConvertToNMTOKEN turns into "Order-1001-2-Flyer-".
            var descriptiveName = string.Format("Order {0}-{1} {2} {3}",
                _order.OrderNumber, _item.Seq, _item.ProductName ?? _item.ItemName, _item.RequestedDelivery?.ToLongDateString());

            // The root is a Combined node covering five process types in order, with JobID from
            // the order number and JobPartID from the item sequence.
            _jdfResourceBuilder = Ticket.CreateIntent();
            _jdfResourceBuilder.Ticket.Root.AddNamespace("oce", OCENameSpace)
                .SetDescriptiveName(ConvertToNMTOKEN(descriptiveName))
                .SetJobPartId(null)
                .SetJdfType("Combined")
                .SetTypeAndTypes(
                    "LayoutPreparation",
                    "Imposition",
                    "Interpreting",
                    "Rendering",
                    "DigitalPrinting").SetStatus(JdfStatus.Waiting).SetVersion("1.3")
                .SetJobId(_order.OrderNumber.ToString())
                .SetJobPartId(_item.Seq.ToString())
                .SetAttributeValue("Type", "Combined");

            // The extension LabelName attribute is written only when a workflow name is
            // configured; otherwise the root has no such attribute.
            var labelName = GetItemAttributeValue("jdf_prismasync_workflowname", "");
            if (!string.IsNullOrEmpty(labelName))
            {
                _jdfResourceBuilder.Ticket.Root.SetAttributeValue(ns+ "LabelName", labelName);
            }

            _jdfResourceBuilder.Ticket.Root.SetAttributeValue("Category", "DigitalPrinting");

            // With the example above and no notes this reads "1001-2 Flyer . ", since a null
            // delivery date and null notes format as empty.
            string instruction = $"{_order.OrderNumber}-{_item.Seq} {_item.ProductName ?? _item.ItemName} {_item.RequestedDelivery?.ToLongDateString()}. {_item.Notes}";
            _jdfResourceBuilder.AddComment("Instruction", instruction);

            _jdfResourceBuilder.AddComment("oce:TicketVersion", "4.0");

            // "None" is written when no cover is set on the item or the product.
            var covers = GetItemAttributeValue("jdf_cover", "None");
            _jdfResourceBuilder.AddComment("oce:Covers", covers?? "None");

            _jdfResourceBuilder.WithInput().NodeInfo().With()
                .Attribute("Class", "Parameter")
                .Attribute("Status", "Available");

                // These three values default to empty strings, so the matching CustomerInfo
                // attributes are written even when unset.
                var billingCode = GetItemAttributeValue("jdf_billingcode", "");
                var ccCode = GetItemAttributeValue("jdf_accountingcostcenter", "");
                var custInfo = GetItemAttributeValue("jdf_accountingcustominformation", "");

                // CustomerID uses the orderer's login, or the email when the login is null, plus a
                // suffix; login "buyer1" gives "buyer1 (AWI)". CustomerJobName prefers ProductName
                // over ItemName.
                var customerNode = _jdfResourceBuilder.WithInput().CustomerInfo();
                customerNode.With()
                   .Attribute("Status", "Available")
                   .Attribute("Status", "Available")
                   .Attribute("CustomerJobName", _item.ProductName ?? _item.ItemName)
                   .Attribute("CustomerID", (_order.OrderedBy.Login ?? _order.OrderedBy.Email) + " (AWI)")
                   .Attribute(ns+ "AccountingCostCenter", ccCode)
                   .Attribute(ns+ "AccountingCustomInformation", custInfo);

                customerNode.With()
                    .Attribute("BillingCode", _order.BillTo.Email ?? billingCode);

                 // A Company child is added only when the bill-to business is non-empty, and its
                 // name is trimmed.
                 if (!string.IsNullOrEmpty(_order.BillTo.Business)) {
                    customerNode.With().AddNode(Element.Company).With()
                        .Attribute("Class", "Parameter")
                        .Attribute("OrganizationName", _order.BillTo.Business?.Trim());
                }

                // The owner contact records a fixed user ID and this machine's name as a
                // ComputerName channel; unlike the delivery and billing contacts it gets no
                // ContactRef in CustomerInfo.
                var ownerContactNode = _jdfResourceBuilder.WithInput().Contact();
                ownerContactNode.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("ContactTypes", "Owner")
                    .Attribute("Status", "Available")
                    .Attribute(ns + "UserID", "AWI");

                ownerContactNode.With().AddNode(ns + "ComChannel").With()
                    .Attribute("ChannelType", "ComputerName")
                    .Attribute("Locator", Environment.MachineName);

                var deliveryContact = _jdfResourceBuilder.WithInput().Contact();
                deliveryContact.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("ContactTypes", "Delivery")
                    .Attribute("Status", "Available");

                // OrganizationName uses the ship-to business, or the bill-to business when that is
                // empty; OrganizationalUnit is the orderer's department name, or empty when there
                // is no site customer.
                deliveryContact.With().AddNode(Element.Company).With()
                    .Attribute("Class", "Parameter")
                    .Attribute("OrganizationName", string.IsNullOrEmpty(_item.ShipTo.Business) ? _order.BillTo.Business?.Trim() : _item.ShipTo.Business?.Trim())
                    .AddNode(Element.OrganizationalUnit).With()
                    .Attribute("OrganizationalUnit", _order.OrderedBy.UserSiteCust != null ? _order.OrderedBy.UserSiteCust.DepartmentName : "");
                
                deliveryContact.With().AddNode(Element.Person).With()
                    .Attribute("FirstName", string.IsNullOrEmpty(_item.ShipTo?.FirstName) ? _order.OrderedBy.FirstName : _item.ShipTo?.FirstName)
                    .Attribute("FamilyName", string.IsNullOrEmpty(_item.ShipTo?.FirstName) ? _order.OrderedBy.LastName : _item.ShipTo?.LastName);

                // The three address lines are joined with spaces and trimmed, so "1 Main St", ""
                // and "" give "1 Main St".
                deliveryContact.With().AddNode(Element.Address).With()
                    .Attribute("Street", (_item.ShipTo.Address1 + " "+_item.ShipTo.Address2 +" "+ _item.ShipTo.Address3).Trim())
                    .Attribute("City", _item.ShipTo.City)
                    .Attribute("PostalCode", _item.ShipTo.Postal)
                    .Attribute("Country", _item.ShipTo.Country);

                // Phone falls back from ship-to to the orderer and then to an empty string; the
                // email channel below follows the same order.
                deliveryContact.With().AddNode(Element.ComChannel).With()
                    .Attribute("Locator", string.IsNullOrEmpty(_item.ShipTo.Phone) ? (string.IsNullOrEmpty(_order.OrderedBy.Phone) ? "" : _order.OrderedBy.Phone) : _item.ShipTo.Phone)
                    .Attribute("ChannelType", "Phone");

                deliveryContact.With().AddNode(Element.ComChannel).With()
                    .Attribute("Locator", string.IsNullOrEmpty(_item.ShipTo.Email) ? (string.IsNullOrEmpty(_order.OrderedBy.Email) ? "" : _order.OrderedBy.Email) : _item.ShipTo.Email)
                    .Attribute("ChannelType", "Email");

                // Both contacts are always non-null at this point, so both ContactRefs are
                // always added to CustomerInfo.
                if (deliveryContact != null)
                {
                    // rRef copies the ID the builder gave the delivery Contact, linking it into
                    // CustomerInfo by reference.
                    customerNode.With().AddNode(Element.ContactRef)
                        .With()
                        .Attribute("rRef", deliveryContact.Element.GetAttributeValueOrEmpty("ID"));
                }

                // The billing contact is filled from the bill-to record only, except phone and
                // email, which fall back to the orderer.
                var billingContact = _jdfResourceBuilder.WithInput().Contact();
                billingContact.With()
                    .Attribute("Class", "Parameter")
                    .Attribute("ContactTypes", "Billing")
                    .Attribute("Status", "Available");

                billingContact.With().AddNode(Element.Company).With()
                    .Attribute("Class", "Parameter")
                    .Attribute("OrganizationName", _order.BillTo.Business);

                billingContact.With().AddNode(Element.Person).With()
                    .Attribute("FirstName", _order.BillTo.FirstName)
                    .Attribute("FamilyName", _order.BillTo.LastName);

                billingContact.With().AddNode(Element.Address).With()
                    .Attribute("Street", (_order.BillTo.Address1 + " " + _order.BillTo.Address2 + " " + _order.BillTo.Address3).Trim())
                    .Attribute("City", _order.BillTo.City)
                    .Attribute("PostalCode", _order.BillTo.Postal)
                    .Attribute("Country", _order.BillTo.Country);

                billingContact.With().AddNode(Element.ComChannel).With()
                    .Attribute("Locator", string.IsNullOrEmpty(_order.BillTo.Phone) ? (string.IsNullOrEmpty(_order.OrderedBy.Phone) ? "" : _order.OrderedBy.Phone) : _order.BillTo.Phone)
                    .Attribute("ChannelType", "Phone");

                billingContact.With().AddNode(Element.ComChannel).With()
                    .Attribute("Locator", string.IsNullOrEmpty(_order.BillTo.Email) ? (string.IsNullOrEmpty(_order.OrderedBy.Email) ? "" : _order.OrderedBy.Email) : _order.BillTo.Email)
                    .Attribute("ChannelType", "Email");

                if (billingContact != null)
                {
                    customerNode.With().AddNode(Element.ContactRef)
                        .With()
                        .Attribute("rRef", billingContact.Element.GetAttributeValueOrEmpty("ID"));
                }


                // The output Component's ComponentType defaults to FinalProduct.
                var componentType = GetItemAttributeValue("jdf_componenttype", "FinalProduct");
                _jdfResourceBuilder.WithOutput().Component().With()
                    .Attribute("Status", "Available")
                    .Attribute("ComponentType", componentType);

                // Only the dimension decides whether a Media resource is written at all; the other
                // media settings fall back to the defaults shown.
                var mediaDimension = GetItemAttributeValue("jdf_media_dimension", "");
                var mediaOrientation = GetItemAttributeValue("jdf_media_oceorientation", "LongEdgeFeed");
                var holeType = GetItemAttributeValue("jdf_media_holetype", "None");
                var mediaType = GetItemAttributeValue("jdf_media_type", "Paper");
                var mediaTypeDetails = GetItemAttributeValue("jdf_media_typedetails", "Paper");
                var mediaCustomType = GetItemAttributeValue("jdf_media_custommediatype", "Plain paper");
                var mediaDescriptiveName = GetItemAttributeValue("jdf_media_descriptivename", "");

                ResourceNodeBuilder media = null;

                // Without a dimension no Media is created, which also suppresses the
                // DigitalPrintingParams below.
                if (!string.IsNullOrEmpty(mediaDimension)) {
                    media = _jdfResourceBuilder.WithInput().Media();
                    media.With()
                        .Attribute("Class", "Consumable")
                        .Attribute("DescriptiveName", mediaDescriptiveName)
                        .Attribute("Dimension", mediaDimension)
                        .Attribute("HoleType", holeType)
                        .Attribute("MediaType", mediaType)
                        .Attribute("MediaTypeDetails", mediaTypeDetails)
                        .Attribute(ns + "CustomMediaType", mediaCustomType)
                        .Attribute("Status", "Available").AddNode(ns + "GeneralID")
                        .With().Attribute("IDUsage", "oce:Orientation")
                        .Attribute("IDValue", mediaOrientation);
                }

                var collate = GetItemAttributeValue("jdf_digitalprintparams_collate", "None");
                var outputbin = GetItemAttributeValue("jdf_digitalprintparams_outputbin", "AutoSelect");
                var pagedelivery = GetItemAttributeValue("jdf_digitalprintparams_pagedelivery", "SameOrderFaceUp");

                // DigitalPrintingParams is written only with media, because its MediaRef needs the
                // Media resource's ID.
                if (media != null)
                {
                    _jdfResourceBuilder.WithInput().DigitalPrintingParams().With()
                        .Attribute("Class", "Parameter")
                        .Attribute("Collate", collate)
                        .Attribute("OutputBin", outputbin)
                        .Attribute("PageDelivery", pagedelivery)
                        .Attribute("PartIDKeys", "RunIndex")
                        .Attribute("Status", "Available")
                        .AddNode(Element.MediaRef).With().Attribute("rRef", media.Element.GetAttributeValueOrEmpty("ID"));
                }

                // LayoutPreparationParams is always added, with BindingEdge defaulting to Left.
                var bindingEdge = GetItemAttributeValue("jdf_layout_bindingedge", "Left");
                _jdfResourceBuilder.WithInput().LayoutPreparationParams().With()
                    .Attribute("Class", "Parameter")
                    .Attribute("Status", "Available")
                    .Attribute("BindingEdge", bindingEdge);


                var folding = GetItemAttributeValue("jdf_folding", "");

                // FoldingParams appears only when a fold catalog value is configured.
                if (!string.IsNullOrEmpty(folding)) { 
                    _jdfResourceBuilder.WithInput().FoldingParams().With()
                    .Attribute("Class", "Parameter")
                    .Attribute("FoldCatalog", folding)
                    .Attribute("Status", "Available");
                }

                // NPage defaults to the item quantity cast to int; a fractional quantity is
                // truncated toward zero, e.g. 12.7 gives "12".
                var npages = GetItemAttributeValue("jdf_runlist_npages", ((int)_item.Quantity).ToString());

                // Kept in _runlist so the Process methods can add partitions after construction.
                _runlist = _jdfResourceBuilder.WithInput().RunList();
            
                _runlist.With()
                    .Attribute("NPage", npages)
                    .Attribute("Status", "Available");

            // Sets Amount on the ComponentLink to the item quantity, cast to int the same way as
            // NPage.
            _jdfResourceBuilder.Ticket.SelectJDFDescendant("ComponentLink", true).
                AddOrReplaceAttribute(new XAttribute("Amount", ((int)_item.Quantity).ToString()));

            return _jdfResourceBuilder.Ticket;
        }

        /// <summary>
        /// Replaces the five XML special characters with entities, ampersand first so the entities
        /// added later are not escaped again; null or empty input gives "". Example: "a&lt;b &amp;
        /// c" becomes "a&amp;lt;b &amp;amp; c".
        /// </summary>
        private static string EscapeString(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                return message.Replace("&", "&amp;").Replace("'", "&apos;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
            }

            return "";
        }
    }
}
