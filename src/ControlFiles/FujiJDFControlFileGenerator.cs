/*
 * Builds one JDF job ticket per order item and writes it as a .JDF control file, with the files
 * produced for the item copied into a Content folder beside it. The constructor builds the whole
 * ticket in memory: job identity, notes, delivery date, and customer, delivery and billing
 * contacts. It also keeps a handle to the ticket's input RunList. Each of the three Process
 * methods that receives generated files copies them, adds one RunList entry per file under that
 * handle, and then rewrites the control file from the full ticket. Ticket values come from the
 * item's pricing attributes first and the product's attributes second, with placeholder tags
 * expanded.
 */
namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    using System;
    using System.Configuration;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using Communication.Rest;
    using DTO;
    using Entities;
    using FluentJdf.Configuration;
    using FluentJdf.LinqToJdf;
    using FluentJdf.LinqToJdf.Builder.Jdf;
    using Infrastructure.Container.CastleWindsor;
    using NLog;

    /// <summary>
    /// Holds one ticket for the life of the instance. Layout elements added by any Process call
    /// build up in it, so each saved file lists every file copied so far, not only the latest
    /// batch.
    /// </summary>
    public class FujiJDFControlFileGenerator : IControlFileGenerator
    {
        /// <summary>
        /// With these two values, a file that never copies is tried five times with four
        /// three-second pauses, about twelve seconds of waiting, before the last exception is
        /// rethrown.
        /// </summary>
        private const int numberTries = 5;
        private const int sleepTime = 3000;
        private readonly CultureInfo _culture;
        private readonly OrderInfo _order;
        private readonly OrderInfoItem _item;
        private readonly ProductData _product;
        /// <summary>
        /// Built once in the constructor and changed afterwards only through _runListNode.
        /// </summary>
        private readonly Ticket _jdfTicket;
        /// <summary>
        /// Input RunList of the process group. AddLayoutElement nests new children under it, so
        /// CreateJdfTicket must set it before any Process method runs.
        /// </summary>
        private ResourceNodeBuilder _runListNode;
        private JdfNodeBuilder _innerJdfNode;

        public bool SkipFileDownload => false;

        public bool RenameFiles => false;

        public ControlFileType Type => ControlFileType.FujiJDF;

        /// <summary>
        /// Full path of the .JDF file. Its directory also holds the Content folder.
        /// </summary>
        public string ControlFilePath { get; }


        public FujiJDFControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, CultureInfo culture)
        {
            // These fields must be assigned before CreateJdfTicket is called, because it and
            // GetItemAttributeValue read _order, _item and _product.
            _culture = culture;
            _order = order;
            _item = item;
            _product = product;
            _jdfTicket = CreateJdfTicket();
            // Characters not allowed in file names are dropped and the result is trimmed. For
            // order 1001, item 2 and name "Flyer: A5 ", the path ends in "1001-2-Flyer A5.JDF". A
            // null or empty name leaves nothing after the last hyphen.
            var itemInternalName = item.ItemName;
            if (!string.IsNullOrEmpty(itemInternalName))
            {
                var invalidFileNameChars = Path.GetInvalidFileNameChars();
                itemInternalName = new string(itemInternalName.Where(c => !invalidFileNameChars.Contains(c)).ToArray()).Trim();
            }
            ControlFilePath = Path.Combine(controlFilePath, string.Format("{0}-{1}-{2}.JDF", order.OrderNumber, item.Seq, itemInternalName));
        }

        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {
            
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, spaces, underscores and hyphens, so "Café #1" becomes
        /// "Caf 1". Regex.Replace throws ArgumentNullException for a null source, so the job name
        /// passed here must not be null.
        /// </summary>
        private string ConvertToNMTOKEN(string source)
        {
            Regex regex = new Regex("[^a-zA-Z0-9 _-]");
            return regex.Replace(source, string.Empty);
        }

        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            // An empty batch returns before anything is created, so neither a Content folder nor a
            // control file is written.
            if ( generatedFileNames.Length == 0)
                return;

            string controlFileFolder = Path.GetDirectoryName(ControlFilePath);
            // The Content folder sits next to the control file, which matches the relative
            // "./Content/" URLs that AddLayoutElement writes.
            string contentFolder = Path.Combine(controlFileFolder, "Content");
            if ( !Directory.Exists(contentFolder))
                Directory.CreateDirectory(contentFolder);
            // The copy runs before AddLayoutElement, so a copy that still fails after all retries
            // throws before the file is referenced in the ticket and before any save.
            for (int i = 0; i < generatedFileNames.Length; i++)
            {
                FileInfo generatedFileInfo = new FileInfo(generatedFileNames[i]);
                CopyToContent(generatedFileInfo, contentFolder);
                AddLayoutElement(generatedFileInfo.Name);
            }

            // Rewrites the whole control file, including RunList entries added by earlier calls.
            SaveJdfTicket();
        }

        /// <summary>
        /// Runs the same copy, reference and save sequence for a product asset's generated files.
        /// Its entries go into the same ticket and Content folder as those from the other Process
        /// methods.
        /// </summary>
        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            if (generatedFileNames.Length == 0)
                return;

            string controlFileFolder = Path.GetDirectoryName(ControlFilePath);
            string contentFolder = Path.Combine(controlFileFolder, "Content");
            if (!Directory.Exists(contentFolder))
                Directory.CreateDirectory(contentFolder);
            for (int i = 0; i < generatedFileNames.Length; i++)
            {
                FileInfo generatedFileInfo = new FileInfo(generatedFileNames[i]);
                CopyToContent(generatedFileInfo, contentFolder);
                AddLayoutElement(generatedFileInfo.Name);
            }
            SaveJdfTicket();
        }

        /// <summary>
        /// Runs the same sequence for an uploaded file's outputs. A save here also writes the
        /// entries added by earlier generated-file or asset calls.
        /// </summary>
        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (generatedFileNames.Length == 0)
                return;

            string controlFileFolder = Path.GetDirectoryName(ControlFilePath);
            string contentFolder = Path.Combine(controlFileFolder, "Content");
            if (!Directory.Exists(contentFolder))
                Directory.CreateDirectory(contentFolder);
            for (int i = 0; i < generatedFileNames.Length; i++)
            {
                FileInfo generatedFileInfo = new FileInfo(generatedFileNames[i]);
                CopyToContent(generatedFileInfo, contentFolder);
                AddLayoutElement(generatedFileInfo.Name);
            }

            SaveJdfTicket();
        }

        /// <summary>
        /// Copies a file into the content folder, overwriting one of the same name. Each copy is
        /// tried up to numberTries times, with sleepTime between attempts; the last failure is
        /// thrown, so no layout element is added for a file missing from the content folder.
        /// </summary>
        private void CopyToContent(FileInfo file, string contentFolder)
        {
            for (int attempt = 0; attempt < numberTries; attempt++)
            {
                try
                {
                    File.Copy(file.FullName, Path.Combine(contentFolder, file.Name), true);
                    break;
                }
                catch
                {
                    if (attempt == numberTries - 1)
                        throw;
                    Thread.Sleep(sleepTime);
                }
            }
        }

        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        {
        }

        public string[] ExecutionFinished(Guid executionID)
        {
            return null;
        }

        /// <summary>
        /// Looks for the key in the item's pricing attributes first, comparing each key's ToString
        /// case-insensitively. It falls back to the product's attributes only when that gives null
        /// or empty. For example, if the pricing attributes lack "Fuji_JobName" and the product
        /// holds "Job {order}", order 1001 yields "Job 1001".
        /// </summary>
        private string GetItemAttributeValue(string key, string defaultValue = "")
        {
            string val = null;

            // Without a product or the item's pricing parameters, the default is returned as is,
            // skipping both the product fallback and tag expansion.
            if (_product == null || _item?.PricingParameters == null)
                return defaultValue;

            if (!ReferenceEquals(_item.PricingParameters.Attributes, null) && _item.PricingParameters.Attributes.Count > 0)
            {
                // Convert.ToString turns a missing match (null) into an empty string, which the
                // next check treats as absent.
                val = Convert.ToString(_item.PricingParameters.Attributes.Where(
                    x => !ReferenceEquals(x.Key, null) &&
                         x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => x.Value)
                    .FirstOrDefault());
            }
            
            if (string.IsNullOrEmpty(val) && _product?.Attributes?.Any() == true)
                val = _product.Attributes.Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.AttributeValue).FirstOrDefault();

            // Both a found value and the default pass through ReplaceTags, so the default must not
            // be null, because Replace is called on it.
            return ReplaceTags(val ?? defaultValue);
        }

        private void AddLayoutElement(string filename)
        {
            // Each call adds a new RunList child with its own LayoutElement, so each file maps to
            // one child entry under the shared input RunList.
            GenericJdfBuilder runListNode = _runListNode.AddNode(Element.RunList);

            GenericJdfBuilder layoutElementNode = runListNode.AddNode(Element.LayoutElement);
            // The page count is repeated on every child RunList, the same value CreateJdfTicket
            // already set on the parent.
            var nPages = GetItemAttributeValue("JDF_NumberOfPages", "");
            if (!string.IsNullOrEmpty(nPages))
                runListNode.With().Attribute("NPage", nPages);
            // The URL is relative to the control file and uses the same name CopyToContent copied
            // to, so the two must change together.
            layoutElementNode.AddNode(Element.FileSpec).With().Attribute("URL", "./Content/" + filename);
        }

        private Ticket CreateJdfTicket()
        {
            // Container and FluentJdf settings are set before Ticket.CreateIntent, so each
            // construction starts the builder from the library defaults.
            Infrastructure.Core.Configuration.Settings.UseCastleWindsor();
            FluentJdfLibrary.Settings.ResetToDefaults();
            // The job name comes from the Fuji_JobName attribute, then the item name, then the
            // product name. It stays null if all three are missing.
            var jobName = GetItemAttributeValue("Fuji_JobName", "");
            if (string.IsNullOrEmpty(jobName))
            {
                jobName = _item.ItemName;
                if (string.IsNullOrEmpty(jobName) && _product != null)
                {
                    jobName = _product.ProductName;
                }
            }
            IJdfNodeBuilder jdfIntent = Ticket.CreateIntent();
            // The root node carries the order number as JobID, the item sequence as JobPartID and
            // the filtered job name as DescriptiveName.
            jdfIntent.Ticket.Root.SetJobId(_order.OrderNumber.ToString()).SetJobPartId(_item.Seq.ToString()).SetStatus(JdfStatus.Available).SetVersion("1.2").SetTypeAndTypes("Product").SetDescriptiveName(ConvertToNMTOKEN(jobName));
            
            var comment = GetItemAttributeValue("Fuji_Comment", "");
            // Each note part gets its resource prefix only when it has content. Comment "Rush"
            // becomes prefix plus "Rush. ", and order notes "Call" become prefix plus "Call.". The
            // comment check does not trim but the note checks do, so item notes "Fold. " stay
            // unchanged. The root Comment joins the parts as comment, item notes, order notes.
            comment = !string.IsNullOrEmpty(comment) ? Properties.Resources.FujiJDFComment + comment : string.Empty;
            var orderNotes = !string.IsNullOrEmpty(_order.Notes) ? Properties.Resources.FujiJDFOrderNotes + _order.Notes : string.Empty;
            var itemNotes = !string.IsNullOrEmpty(_item.Notes) ? Properties.Resources.FujiJDFItemNotes + _item.Notes : string.Empty;
            if (!string.IsNullOrEmpty(comment) && !comment.EndsWith("."))
            {
                comment = comment + ". ";
            }
            if (!string.IsNullOrEmpty(itemNotes) && !itemNotes.Trim().EndsWith("."))
            {
                itemNotes = itemNotes + ". ";
            }
            if (!string.IsNullOrEmpty(orderNotes) && !orderNotes.Trim().EndsWith("."))
            {
                orderNotes = orderNotes + ".";
            }
            jdfIntent.RootJdfNode.AddNode(Element.Comment).With().Element.Value = comment + itemNotes + orderNotes;
            // The process group receives the output component and the input RunList that
            // _runListNode points to.
            _innerJdfNode = jdfIntent.AddProcessGroup();
            _innerJdfNode.Element.AddOrReplaceAttribute(new XAttribute("Category", "MISPRE:PrePressPreparation"));
            var jobSpec = GetItemAttributeValue("Fuji_JobSpec", "");
            if (!string.IsNullOrEmpty(jobSpec))
            {
                _innerJdfNode.AddNode(Element.Comment).With().Element.Value = jobSpec;
            }

            _innerJdfNode.WithOutput().Component().With().Attribute("Class", "Parameter").Attribute("Status", "Unavailable").Attribute("ComponentType", "FinalProduct");
            // A fresh GUID gives the RunList resource an ID unique to this ticket.
            string resourceId = Guid.NewGuid().ToString();
            _runListNode = _innerJdfNode.WithInput().RunList(resourceId);
            _runListNode.With().Attribute("Class", "Parameter").Attribute("Status", "Available");
            var nPages = GetItemAttributeValue("JDF_NumberOfPages", "");
            if (!string.IsNullOrEmpty(nPages))
                _runListNode.With().Attribute("NPage", nPages);

            var jobPriority = GetItemAttributeValue("Fuji_JobPriority", "");

            var nodeInfo = jdfIntent.RootJdfNode.AddNode(Element.NodeInfo);
            // LastEnd is the requested ship date, or the order date when none was requested. The
            // same date drives ApprovalDueDate below.
            nodeInfo.With().Attribute("LastEnd", (_order.RequestShipDate ?? _order.OrderDate).ToString("yyyy-MM-ddTHH:mm:ssZ"));
            if (!string.IsNullOrEmpty(jobPriority))
            {
                nodeInfo.With().Attribute("JobPriority", jobPriority);
            }

            var customerInfo = jdfIntent.RootJdfNode.AddNode(Element.CustomerInfo);
            // CustomerID uses the MIS ID and falls back to the numeric user ID when it is empty.
            // CustomerJobName uses the same filtered job name as the root.
            customerInfo.With().Attribute("CustomerID", string.IsNullOrEmpty(_order.OrderedBy.MisId) ? _order.OrderedBy.UserId.ToString() : _order.OrderedBy.MisId).Attribute("BillingCode", _order.PONumber).Attribute("CustomerOrderID", Convert.ToString(_order.OrderNumber)).Attribute("CustomerJobName", ConvertToNMTOKEN(jobName));

            int approvalDaysBeforeDueDate;
            // An absent or non-numeric value leaves the days at 0, making ApprovalDueDate equal to
            // the due date. A value of 3 moves it three days earlier, and a negative value moves
            // it later.
            int.TryParse(GetItemAttributeValue("FUJI_ApprovalDaysBeforeDueDate", ""), out approvalDaysBeforeDueDate);
            var url = "http://" + _order.SiteDomain;
            const string nameSpace = "FUJI";
            XElement jobDetails = new XElement("JobDetails", new XAttribute(XNamespace.Xmlns + nameSpace, url));
            var permitFileUploads = GetItemAttributeValue("FUJI_PermitRemoteFileUpload", "");
            var customerInfoExtension = customerInfo.With().AddNode(jobDetails);
            customerInfoExtension.With().Attribute("ApprovalDueDate", (_order.RequestShipDate ?? _order.OrderDate).AddDays(-1 * approvalDaysBeforeDueDate).ToString("yyyy-MM-ddTHH:mm:ssZ"));
            // CanAddDocuments is written only when the value equals "True" ignoring case, and it
            // keeps the value's own casing.
            if (!string.IsNullOrEmpty(permitFileUploads) && string.Equals(permitFileUploads, "True", StringComparison.OrdinalIgnoreCase))
            {
                customerInfoExtension.With().Attribute("CanAddDocuments", permitFileUploads);
            }
            // The approval comment node is always added, and it is empty when the attribute is
            // absent.
            customerInfoExtension.With().AddNode(Element.Comment).Element.Value = GetItemAttributeValue("FUJI_ApprovalComment", "");
            var customerContact = customerInfo.With().AddNode(Element.Contact);
            customerContact.With().Attribute("ContactTypes", "Customer");
            // The customer contact uses the orderer's default shipping address from the REST API.
            // If none comes back, the contact keeps only its ContactTypes attribute, and a blank
            // business name falls back to the site domain.
            var defaultAddress = CyrorelRestAPI.GetDefaultAddressShipping(_order.OrderedBy.UserId, _order.SiteDomain);
            if (defaultAddress != null)
            {
                var orgName = defaultAddress.Business;
                if (string.IsNullOrEmpty(orgName))
                    orgName = _order.SiteDomain;
                customerContact.With().AddNode(Element.Company).With().Attribute("OrganizationName", orgName);
                customerContact.With().AddNode(Element.Address).With().Attribute("City", defaultAddress.City).Attribute("PostalCode", defaultAddress.Postal).Attribute("Region", defaultAddress.StateProvince).Attribute("Street", defaultAddress.Address1).Attribute("Country", defaultAddress.Country);
                var customerPerson = customerContact.With().AddNode(Element.Person);
                customerPerson.With().Attribute("FirstName", defaultAddress.FirstName).Attribute("FamilyName", defaultAddress.LastName).Attribute("JobTitle", string.IsNullOrEmpty(defaultAddress.Title) ? string.Empty : defaultAddress.Title);
                // Every person gets a PrivateDirectory channel naming their role. Phone, email and
                // fax channels are added only when present, and the delivery and billing people
                // below follow the same pattern.
                customerPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "PrivateDirectory").Attribute("ChannelTypeDetails", "Cyrorel").Attribute("Locator", "Ordered By");
                if (!string.IsNullOrEmpty(defaultAddress.Phone))
                    customerPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "Phone").Attribute("Locator", defaultAddress.Phone);
                if (!string.IsNullOrEmpty(defaultAddress.Email))
                    customerPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "Email").Attribute("Locator", defaultAddress.Email);
                if (!string.IsNullOrEmpty(defaultAddress.Fax))
                    customerPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "Fax").Attribute("Locator", defaultAddress.Fax);
            }
            var deliveryContact = customerInfo.With().AddNode(Element.Contact);
            deliveryContact.With().Attribute("ContactTypes", "Delivery");
            // Unlike the customer address, ShipTo is dereferenced without a null check, so the
            // item must have one. Its business name falls back to the site domain.
            var shipToBusiness = _item.ShipTo.Business;
            if ( string.IsNullOrEmpty(shipToBusiness))
                shipToBusiness = _order.SiteDomain;
            deliveryContact.With().AddNode(Element.Company).With().Attribute("OrganizationName", shipToBusiness);
            deliveryContact.With().AddNode(Element.Address).With().Attribute("City", _item.ShipTo.City).Attribute("PostalCode", _item.ShipTo.Postal).Attribute("Region", _item.ShipTo.StateProvince).Attribute("Street", _item.ShipTo.Address1).Attribute("Country", _item.ShipTo.Country);
            var deliveryPerson = deliveryContact.With().AddNode(Element.Person);
            deliveryPerson.With().Attribute("FirstName", _item.ShipTo.FirstName).Attribute("FamilyName", _item.ShipTo.LastName).Attribute("JobTitle", string.IsNullOrEmpty(_item.ShipTo.Title) ? string.Empty : _item.ShipTo.Title);
            deliveryPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "PrivateDirectory").Attribute("ChannelTypeDetails", "Cyrorel").Attribute("Locator", "Shipped To");
            if (!string.IsNullOrEmpty(_item.ShipTo.Phone))
                deliveryPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "Phone").Attribute("Locator", _item.ShipTo.Phone);
            if (!string.IsNullOrEmpty(_item.ShipTo.Email))
                deliveryPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "Email").Attribute("Locator", _item.ShipTo.Email);
            if (!string.IsNullOrEmpty(_item.ShipTo.Fax))
                deliveryPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "Fax").Attribute("Locator", _item.ShipTo.Fax);
            var billingContact = customerInfo.With().AddNode(Element.Contact);
            billingContact.With().Attribute("ContactTypes", "Billing");
            // The billing contact mirrors the delivery one using the order's BillTo, which
            // likewise must not be null.
            var billToBusiness = _order.BillTo.Business;
            if (string.IsNullOrEmpty(billToBusiness))
                billToBusiness = _order.SiteDomain;
            billingContact.With().AddNode(Element.Company).With().Attribute("OrganizationName", billToBusiness);
            billingContact.With().AddNode(Element.Address).With().Attribute("City", _order.BillTo.City).Attribute("PostalCode", _order.BillTo.Postal).Attribute("Region", _order.BillTo.StateProvince).Attribute("Street", _order.BillTo.Address1).Attribute("Country", _order.BillTo.Country);
            var billingPerson = billingContact.With().AddNode(Element.Person);
            billingPerson.With().Attribute("FirstName", _order.BillTo.FirstName).Attribute("FamilyName", _order.BillTo.LastName).Attribute("JobTitle", string.IsNullOrEmpty(_order.BillTo.Title) ? string.Empty : _order.BillTo.Title);
            billingPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "PrivateDirectory").Attribute("ChannelTypeDetails", "Cyrorel").Attribute("Locator", "Billed To");
            if (!string.IsNullOrEmpty(_order.BillTo.Phone))
                billingPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "Phone").Attribute("Locator", _order.BillTo.Phone);
            if (!string.IsNullOrEmpty(_order.BillTo.Email))
                billingPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "Email").Attribute("Locator", _order.BillTo.Email);
            if (!string.IsNullOrEmpty(_order.BillTo.Fax))
                billingPerson.AddNode(Element.ComChannel).With().Attribute("ChannelType", "Fax").Attribute("Locator", _order.BillTo.Fax);
            return jdfIntent.Ticket;
        }

        /// <summary>
        /// Placeholders are replaced in a fixed sequence and are case-sensitive, and a null
        /// replacement removes the tag. Text inserted by one tag is still scanned by later tags, so
        /// order notes containing "{pn}" or "{po}" get those expanded too.
        /// </summary>
        private string ReplaceTags(string text)
        {
            text = text.Replace("{order}", Convert.ToString(_order.OrderNumber));
            text = text.Replace("{item}", Convert.ToString(_item.Seq));
            text = text.Replace("{product}", _item.ProductName);
            text = text.Replace("{id}", _item.ItemName);
            text = text.Replace("{q}", Convert.ToString(_item.TotalItems));
            text = text.Replace("{ordernotes}", _order.Notes);
            text = text.Replace("{itemnotes}", _item.Notes);
            text = text.Replace("{pn}", _item.PrintersPartNumber);
            text = text.Replace("{ppn}", _item.PublicPartNumber);
            text = text.Replace("{po}", _order.PONumber);

            return text;
        }

        /// <summary>
        /// Serializes the ticket, parses it again as an XmlDocument, adds root attributes and then
        /// overwrites ControlFilePath. Because it runs after each batch, the file always holds the
        /// complete current ticket.
        /// </summary>
        private void SaveJdfTicket()
        {
            StringBuilder result = new StringBuilder();
            result.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"no\"?>");
            result.Append(_jdfTicket.ToString());
            // The default _product.ProductName is evaluated before the call, so _product must not
            // be null here even when the attribute exists.
            var templateName = GetItemAttributeValue("Fuji_TemplateName", _product.ProductName);
            var fujiNamespace = "http://www.google.com/kml/ext/2.2";
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(result.ToString());
            // The FUJI prefix is declared on the root before Profile is set, and that
            // three-argument SetAttribute puts Profile in the same namespace.
            doc.DocumentElement.SetAttribute("xmlns:FUJI", fujiNamespace);
            doc.DocumentElement.SetAttribute("NamedFeatures", "JobType FUJI:XMFRemoteSubmission");
            doc.DocumentElement.SetAttribute("Profile", fujiNamespace, templateName);
            // Overwrites any file already at this path, so the latest save replaces earlier ones.
            doc.Save(ControlFilePath);
        }
    }
}
