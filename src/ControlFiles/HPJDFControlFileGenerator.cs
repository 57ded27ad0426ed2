/*
 * Builds a JDF job ticket for one order item when the object is constructed, and writes it to a
 * file named from the order number, item sequence and cleaned item name. CreateJdfTicket assembles
 * the whole ticket: node info with deadline and priority, media and printing parameters from
 * substrate attributes, a run list, layout preparation (imposition, plex, trim size), an output
 * component carrying the item quantity, and customer contact details. It keeps the run list's
 * LayoutElement builder in a field, and each of the three file-processing methods appends FileSpec
 * entries to that node and then rewrites the whole ticket to ControlFilePath, so entries from
 * earlier calls stay in the file. Attribute values are looked up in the item's pricing parameters
 * first, then in the product's attributes. The proof, order-item and execution-finished members do
 * nothing or return null.
 */
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using System;
using System.Linq;
using NLog;
using System.Xml.Linq;
using FluentJdf.LinqToJdf;
using FluentJdf.LinqToJdf.Builder.Jdf;
using FluentJdf.Configuration;
using System.Globalization;
using System.IO;
using Infrastructure.Container.CastleWindsor;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public class HPJDFControlFileGenerator : IControlFileGenerator
    {
        /// <summary>
        /// Decides the unit of every size attribute (en-US means inches, any other culture means
        /// millimetres) and is the culture used to parse those numbers.
        /// </summary>
        private readonly CultureInfo _culture;
        private readonly OrderInfo _order;
        private readonly OrderInfoItem _item;
        private readonly ProductData _product;
        private readonly Ticket _jdfTicket;
        /// <summary>
        /// Assigned once inside CreateJdfTicket; the Process methods add FileSpec children to it,
        /// so they depend on the constructor having built the ticket.
        /// </summary>
        private GenericJdfBuilder _layoutElementNode;

        public ControlFileType Type
        {
            get
            {
                return ControlFileType.HPJDF;
            }
        }

        public bool SkipFileDownload
        {
            get { return false; }
        }

        public string ControlFilePath
        {
            get;
        }

        public bool RenameFiles
        {
            get { return false; }
        }

        /// <summary>
        /// A point is 1/72 inch, so one millimetre is 72 / 25.4 ≈ 2.83464567 points.
        /// </summary>
        private readonly double MM_TO_POINTS = 2.83464567;
        private readonly double IN_TO_POINTS = 72;

        public HPJDFControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, CultureInfo culture)
        {
            _culture = culture;
            _order = order;
            _item = item;
            _product = product;

            // Strips line breaks, tabs, quotes, colons, pipes and every other character not allowed
            // in a file name, path separators included, so the file stays in the control folder. A
            // null or empty name is kept as is, and string.Format renders null as empty, giving
            // "{order}-{seq}-.JDF".
            string itemName = item.ItemName;
            if (!string.IsNullOrEmpty(itemName))
            {
                itemName = string.Concat(itemName.Split(Path.GetInvalidFileNameChars()))
                    .Replace("\n", string.Empty)
                    .Replace("\r", string.Empty)
                    .Replace("\t", string.Empty)
                    .Replace("\"", string.Empty)
                    .Replace(":", string.Empty)
                    .Replace("|", "")
                    .Trim();
            }

            // Example: order 1001, Seq 2 and item name "Flyer A5" give "1001-2-Flyer A5.JDF"
            // inside the given control folder.
            ControlFilePath = Path.Combine(controlFilePath, string.Format("{0}-{1}-{2}.JDF", order.OrderNumber, item.Seq, itemName));
            // The ticket is built last, after the fields it reads have been set, and its
            // LayoutElement node is ready before any Process call.
            _jdfTicket = CreateJdfTicket();
        }

        /// <summary>
        /// Proof files are not added to the ticket.
        /// </summary>
        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, spaces, underscores and hyphens, so dots and colons
        /// are removed too, then turns each space into a hyphen. Example: "Job: A.1 (new)" becomes
        /// "Job A1 new" and then "Job-A1-new".
        /// </summary>
        private string ConvertToNMTOKEN(string source)
        {
            //NMTOKEN values can contain letters,numbers and certain punctuation characters [.-_:] 
            //NMTOKEN values can start with any of the name characters above, not only letters, so you can get values such as "111","-A","_B",".st" 
            //NMTOKEN values can contain the colon ":", but should not be used with namespaces 
            //NMTOKEN values cannot contain blanks.

            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9 _-]");
            return regex.Replace(source, string.Empty).Replace(" ", "-");
        }

        private string PreventHandlerURL(string url)
        {
            if (url.Contains("/Handler.ashx?path="))
            {
                string[] splitedPath = url.Split(new string[] { "/Handler.ashx?path=" }, StringSplitOptions.None);
                url = splitedPath[0] + System.Web.HttpUtility.UrlDecode(splitedPath[1]);
                url = System.Web.HttpUtility.UrlPathEncode(url);
            }
            return url;
        }

        /// <summary>
        /// Pairs generated file i with source URL i. The MIME type comes from the generated file's
        /// extension without its dot, so "proof.pdf" gives "application/pdf". With an empty list
        /// nothing is added and no file is written. Otherwise the full ticket, including FileSpecs
        /// from earlier calls, overwrites ControlFilePath.
        /// </summary>
        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (generatedFileNames.Length > 0)
            {
                for (int i = 0; i < generatedFileNames.Length; i++)
                {
                    FileInfo fileInfo = new FileInfo(generatedFileNames[i]);
                    _layoutElementNode.AddNode(Element.FileSpec).With()
                        .Attribute("MimeType", string.Format("application/" + fileInfo.Extension.Substring(1)))
                        .Attribute("URL", PreventHandlerURL(sourceFiles[i]));
                }

                File.WriteAllText(ControlFilePath, _jdfTicket.ToString());
            }
        }

        /// <summary>
        /// Works the same way as ProcessGeneratedFile: one FileSpec per generated file, added to
        /// the shared LayoutElement, then the whole ticket is rewritten.
        /// </summary>
        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            if (generatedFileNames.Length > 0)
            {
                for (int i = 0; i < generatedFileNames.Length; i++)
                {
                    FileInfo fileInfo = new FileInfo(generatedFileNames[i]);
                    _layoutElementNode.AddNode(Element.FileSpec).With()
                        .Attribute("MimeType", string.Format("application/" + fileInfo.Extension.Substring(1)))
                        .Attribute("URL", PreventHandlerURL(sourceFiles[i]));
                }

                File.WriteAllText(ControlFilePath, _jdfTicket.ToString());
            }
        }

        /// <summary>
        /// Works the same way as ProcessGeneratedFile, so uploaded files, product assets and
        /// generated files all end up in the same LayoutElement.
        /// </summary>
        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            if (generatedFileNames.Length > 0)
            {
                for (int i = 0; i < generatedFileNames.Length; i++)
                {
                    FileInfo fileInfo = new FileInfo(generatedFileNames[i]);
                    _layoutElementNode.AddNode(Element.FileSpec).With()
                        .Attribute("MimeType", string.Format("application/" + fileInfo.Extension.Substring(1)))
                        .Attribute("URL", PreventHandlerURL(sourceFiles[i]));
                }
                File.WriteAllText(ControlFilePath, _jdfTicket.ToString());
            }
        }

        /// <summary>
        /// Nothing is done per processed order item; the ticket is already complete after
        /// construction.
        /// </summary>
        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        { 
           
        }

        /// <summary>
        /// No extra files are reported when the execution ends.
        /// </summary>
        public string[] ExecutionFinished(Guid executionID)
        {
            return null;
        }

        /// <summary>
        /// Matches keys case-insensitively. It takes the first pricing attribute with that key and
        /// converts its value with Convert.ToString. If that gives null or empty, it takes the
        /// first product attribute with that name. The default is returned only when both lookups
        /// give null, so an empty product value comes back as "".
        /// </summary>
        private string GetItemAttributeValue(string key, string defaultValue = "")
        {
            string sReturn = null;
            if (_item.PricingParameters.Attributes != null && _item.PricingParameters.Attributes.Count > 0)
            {
                sReturn = Convert.ToString(_item.PricingParameters.Attributes.Where(x => (x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase))).Select(x => x.Value).FirstOrDefault());
            }
            if (string.IsNullOrEmpty(sReturn))
            {
                sReturn = _product.Attributes.Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.AttributeValue).FirstOrDefault();
            }
            return sReturn ?? defaultValue;
        }

        private Ticket CreateJdfTicket()
        {
            // Container and FluentJdf settings are set up again on every construction before any
            // ticket node is created.
            Infrastructure.Core.Configuration.Settings.UseCastleWindsor();
            FluentJdfLibrary.Settings.ResetToDefaults();
            // Chooses the conversion factor: 72 points per inch for en-US, about 2.835 points per
            // millimetre for anything else.
            double measureUnitToPointsFactor = _culture.Name.Equals("en-US", StringComparison.InvariantCultureIgnoreCase) ? IN_TO_POINTS : MM_TO_POINTS;

            // The job name falls back to the product name when the item has none. It is used,
            // NMTOKEN-cleaned, for both the root DescriptiveName and CustomerJobName.
            string strJobName = _item.ItemName;
            if (string.IsNullOrEmpty(strJobName))
            {
                strJobName = _product.ProductName;
            }

            IJdfNodeBuilder jdf = Ticket.CreateIntent();
            // The root is a Combined node with types DigitalPrinting and Screening, JDF version
            // 1.3 and status Waiting.
            jdf.Ticket.Root
                .SetJdfType("Combined")
                .SetStatus(JdfStatus.Waiting)
                .SetVersion("1.3")
                .SetTypeAndTypes("DigitalPrinting", "Screening")
                .SetDescriptiveName(ConvertToNMTOKEN(strJobName));

            // The job specification is written as a named Comment only when the attribute has a
            // value.
            string jobSpec = GetItemAttributeValue("HP_JobSpec", "");
            if (!string.IsNullOrEmpty(jobSpec))
            {
                jdf.RootJdfNode.AddNode(Element.Comment).With().Attribute("Name", "JobSpec").Element.Value = jobSpec;
            }

            // A missing or empty HP_JobPriority becomes "50".
            string hpJobPriority = GetItemAttributeValue("HP_JobPriority", "");
            if (string.IsNullOrEmpty(hpJobPriority))
            {
                hpJobPriority = "50";
            }

            // LastEnd is the requested delivery when the item has one, otherwise the order date,
            // formatted as a JDF date-time.
            jdf.WithInput()
                .NodeInfo()
                .With()
                .Id("NI_0")
                .Attribute("Class", "Parameter")
                .Attribute("Status", "Available")
                .Attribute("LastEnd", _item.RequestedDelivery.HasValue ? JdfDateTime.ToJdfDateTimeString(_item.RequestedDelivery.Value) : JdfDateTime.ToJdfDateTimeString(_order.OrderDate))
                .Attribute("JobPriority", hpJobPriority);

            // Keeps the media builder so the unnumbered substrate below can add its id, name,
            // stock type and size to this same Media resource.
            ResourceNodeBuilder mediaResourceNodeBuilder = jdf.WithInput()
                .Media();
            mediaResourceNodeBuilder
                .With()
                .Attribute("Class", "Consumable")
                .Attribute("Status", "Available");

            //Input -> DigitalP.
            ResourceNodeBuilder digitalPrintingParamsParameterNodeBuilder = jdf.WithInput().DigitalPrintingParams();
            digitalPrintingParamsParameterNodeBuilder.With().Attribute("Class", "Parameter");
            digitalPrintingParamsParameterNodeBuilder.With().Attribute("Status", "Available");

            // Only a named unnumbered substrate becomes media SM_0, linked through MediaRef.
            // Example: en-US 8.5 x 11 gives Dimension "612 792"; another culture with 210 x 297
            // gives 595.28 and 841.89, rounded to "595 842".
            string substrateName = GetItemAttributeValue("JDF_Substrate_Name", "");

            if (!string.IsNullOrEmpty(substrateName))
            {
                double substrateWidth = 0, substrateHeight = 0;
                // AllowDecimalPoint alone rejects signs, thousands separators and surrounding
                // spaces. A failed parse leaves 0, which becomes a dimension of 0.
                double.TryParse(GetItemAttributeValue("JDF_Substrate_Width", ""), NumberStyles.AllowDecimalPoint, _culture, out substrateWidth);
                int intSubstrateWidth = (int)Math.Round(substrateWidth * measureUnitToPointsFactor);
                double.TryParse(GetItemAttributeValue("JDF_Substrate_Height", ""), NumberStyles.AllowDecimalPoint, _culture, out substrateHeight);
                int intSubstrateHeight = (int)Math.Round(substrateHeight * measureUnitToPointsFactor);
                // A pricing option named "Stock" overrides the JDF_Substrate_StockType attribute
                // whenever it has a value.
                string sRealStockType = string.Empty;
                if (_item.PricingParameters != null && _item.PricingParameters.Options != null)
                {
                    sRealStockType = _item.PricingParameters.Options
                        .Where(x => "Stock".Equals(Convert.ToString(x.Key), StringComparison.InvariantCultureIgnoreCase))
                        .Select(x => Convert.ToString(x.Value))
                        .FirstOrDefault();
                }
                string sStockType = GetItemAttributeValue("JDF_Substrate_StockType", "");
                if (!string.IsNullOrEmpty(sRealStockType))
                {
                    sStockType = sRealStockType;
                }

                mediaResourceNodeBuilder
                    .With()
                    .Id("SM_0")
                    .Attribute("DescriptiveName", substrateName)
                    .Attribute("StockType", ConvertToNMTOKEN(sStockType))
                    .Attribute("Dimension", string.Format("{0} {1}", intSubstrateWidth, intSubstrateHeight));

                digitalPrintingParamsParameterNodeBuilder.With().Attribute("PartIDKeys", "SheetIndex");
                digitalPrintingParamsParameterNodeBuilder.AddNode(Element.MediaRef).With().Attribute("rRef", "SM_0");
            }

            // Numbered substrates are read from 1 upward and stop at the first missing or empty
            // name, so if names 1 and 3 are set but 2 is not, only substrate 1 is added. Each one
            // becomes media SM_i plus a nested DigitalPrintingParams part whose SheetIndex range
            // points to it.
            for (int i = 1; !string.IsNullOrEmpty(GetItemAttributeValue(string.Format("JDF_Substrate{0}_Name", i), "")); ++i)
            {
                string numberedSubstrateName = GetItemAttributeValue(string.Format("JDF_Substrate{0}_Name", i), "");
                string numberedSubstrateStockType = GetItemAttributeValue(string.Format("JDF_Substrate{0}_StockType", i), "");
                string numberedSubstrateSheetRange = GetItemAttributeValue(string.Format("JDF_Substrate{0}_SheetRange", i), "");
                double substrateWidth = 0, substrateHeight = 0;
                double.TryParse(GetItemAttributeValue(string.Format("JDF_Substrate{0}_Width", i), ""), NumberStyles.AllowDecimalPoint, _culture, out substrateWidth);
                int intSubstrateWidth = (int)Math.Round(substrateWidth * measureUnitToPointsFactor);
                double.TryParse(GetItemAttributeValue(string.Format("JDF_Substrate{0}_Height", i), ""), NumberStyles.AllowDecimalPoint, _culture, out substrateHeight);
                int intSubstrateHeight = (int)Math.Round(substrateHeight * measureUnitToPointsFactor);

                jdf.WithInput()
                   .Media()
                   .With()
                   .Id("SM_" + i.ToString())
                   .Attribute("Class", "Consumable")
                   .Attribute("Status", "Available")
                   .Attribute("DescriptiveName", numberedSubstrateName)
                   .Attribute("StockType", ConvertToNMTOKEN(numberedSubstrateStockType))
                   .Attribute("Dimension", string.Format("{0} {1}", intSubstrateWidth, intSubstrateHeight));

                digitalPrintingParamsParameterNodeBuilder
                    .AddNode(Element.DigitalPrintingParams)
                    .With()
                    .Attribute("SheetIndex", numberedSubstrateSheetRange)
                    .AddNode(Element.MediaRef)
                    .With()
                    .Attribute("rRef", "SM_" + i.ToString());
            }

            //Input -> RunList
            ResourceNodeBuilder runListParameterNodeBuilder = jdf.WithInput().RunList();
            runListParameterNodeBuilder.With().Attribute("Class", "Parameter");
            runListParameterNodeBuilder.With().Attribute("Status", "Available");

            // NPage is written only when a page count is given; the text is passed through
            // unparsed.
            string strNPages = GetItemAttributeValue("JDF_NumberOfPages", "");
            if (!string.IsNullOrEmpty(strNPages))
            {
                runListParameterNodeBuilder.With().Attribute("NPage", strNPages);
            }

            // This LayoutElement is the node that all later FileSpec entries are attached to.
            _layoutElementNode = runListParameterNodeBuilder.AddNode(Element.LayoutElement);

            //Input - LayoutPreparationParams
            ResourceNodeBuilder layoutPreparationParamsNodeBuilder = jdf.WithInput().LayoutPreparationParams();
            layoutPreparationParamsNodeBuilder.With().Attribute("Class", "Parameter");
            layoutPreparationParamsNodeBuilder.With().Attribute("Status", "Available");

            // The template is written as "urn:" plus its NMTOKEN form, so "Booklet 4up" gives
            // "urn:Booklet-4up".
            string strExternalImposition = GetItemAttributeValue("JDF_Imposition_Template", "");
            if (!string.IsNullOrEmpty(strExternalImposition))
            {
                layoutPreparationParamsNodeBuilder
                    .With().AddNode(Element.ExternalImpositionTemplate)
                    .With().AddNode(Element.FileSpec)
                    .With().Attribute("URL", string.Format("urn:{0}", ConvertToNMTOKEN(strExternalImposition)));
            }

            //http://cip4.org/specification/version1.3/JDF%201.3.pdf
            string plex = GetItemAttributeValue("JDF_Plex", "");
            bool modifyCurrentSides = false;
            // Only "Duplex" (becoming TwoSidedFlipY) and "TumbleDuplex" (becoming TwoSidedFlipX),
            // in any letter case, set Sides. Any other value, including an empty one, leaves the
            // attribute out.
            if (plex.Equals("Duplex", StringComparison.InvariantCultureIgnoreCase))
            {
                plex = "TwoSidedFlipY";
                modifyCurrentSides = true;
            }
            else if (plex.Equals("TumbleDuplex", StringComparison.InvariantCultureIgnoreCase))
            {
                plex = "TwoSidedFlipX";
                modifyCurrentSides = true;
            }

            if (modifyCurrentSides)
            {
                layoutPreparationParamsNodeBuilder
                    .With()
                    .Attribute("Sides", plex);
            }

            // Page sizes stay unrounded, and TrimSize is written only when both the width and the
            // height parse to positive numbers.
            double pageWidth = 0, pageHeight = 0;
            double.TryParse(GetItemAttributeValue("JDF_Page_Width", ""), NumberStyles.AllowDecimalPoint, _culture, out pageWidth);
            pageWidth *= measureUnitToPointsFactor;
            double.TryParse(GetItemAttributeValue("JDF_Page_Height", ""), NumberStyles.AllowDecimalPoint, _culture, out pageHeight);
            pageHeight *= measureUnitToPointsFactor;
            if (pageWidth > 0 && pageHeight > 0)
            {
                layoutPreparationParamsNodeBuilder
                    .With()
                    .AddNode(Element.PageCell)
                    .With()
                    .Attribute("TrimSize", string.Format("{0} {1}", pageWidth, pageHeight).Replace(",", "."));
            }


            //Output
            jdf.WithOutput().Component()
               .With()
               .Id("Component")
               .Attribute("Class", "Quantity")
               .Attribute("Status", "Unavailable")
               .Attribute("ComponentType", "FinalProduct");

            // The XPath expects a ComponentLink pointing to "Component" in the root
            // ResourceLinkPool. The item's TotalItems is added there as Amount.
            jdf.Ticket.JdfXPathSelectElement("/JDF/ResourceLinkPool/ComponentLink[@rRef='Component']").Add(new XAttribute("Amount", _item.TotalItems.ToString()));

            //Customer Information
            GenericJdfBuilder customerInfoNode = jdf.RootJdfNode.AddNode(Element.CustomerInfo);
            customerInfoNode.With()
                            .Attribute("CustomerID", _order.OrderedBy.UserId.ToString())
                            .Attribute("BillingCode", _order.PONumber)
                            .Attribute("CustomerOrderID", Convert.ToString(_order.OrderNumber))
                            .Attribute("CustomerJobName", ConvertToNMTOKEN(strJobName));
            GenericJdfBuilder contactNode = customerInfoNode.With().AddNode(Element.Contact);
            contactNode.With().Attribute("ContactTypes", "Customer");
            // Starts from an empty Address so the fallbacks below still work when neither the
            // order nor its first item has a ship-to.
            Address shipToAddress = new Address();
            // Uses the order's ship-to first, otherwise the first order item's ship-to; with
            // neither, an empty address leaves every field to the fallbacks below.
            if (_order.OrderShipTo == null)
            {
                var orderItem = _order.OrderItems.FirstOrDefault();
                if (orderItem != null && orderItem.ShipTo != null)
                {
                    shipToAddress = orderItem.ShipTo;
                }
            }
            else
            {
                shipToAddress = _order.OrderShipTo;
            }
            // An empty business name on the ship-to falls back to the order's site domain.
            string company = shipToAddress.Business;
            if (string.IsNullOrEmpty(company))
            {
                company = _order.SiteDomain;
            }
            contactNode.With().AddNode(Element.Company).With().Attribute("OrganizationName", company);

            contactNode
                .With()
                .AddNode(Element.Address)
                .With()
                .Attribute("City", shipToAddress.City)
                .Attribute("PostalCode", shipToAddress.Postal)
                .Attribute("Region", shipToAddress.StateProvince)
                .Attribute("Street", shipToAddress.Address1)
                .Attribute("Country", shipToAddress.Country);

            GenericJdfBuilder personNode = contactNode.With().AddNode(Element.Person);
            // Each name part comes from the ship-to when it is set, otherwise from the user who
            // placed the order.
            personNode.With()
                      .Attribute("FirstName", string.IsNullOrEmpty(shipToAddress.FirstName) ? _order.OrderedBy.FirstName : shipToAddress.FirstName)
                      .Attribute("FamilyName", string.IsNullOrEmpty(shipToAddress.LastName) ? _order.OrderedBy.LastName : shipToAddress.LastName);

            // Phone, email and fax each follow the same rule: use the ship-to value, otherwise the
            // orderer's, and add a ComChannel only when the result is non-empty.
            string phone = string.IsNullOrEmpty(shipToAddress.Phone) ? _order.OrderedBy.Phone : shipToAddress.Phone;
            if (!string.IsNullOrEmpty(phone))
            {
                personNode
                   .AddNode(Element.ComChannel)
                   .With()
                   .Attribute("ChannelType", "Phone")
                   .Attribute("Locator", phone);
            }
            string email = string.IsNullOrEmpty(shipToAddress.Email) ? _order.OrderedBy.Email : shipToAddress.Email;
            if (!string.IsNullOrEmpty(email))
            {
                personNode
                   .AddNode(Element.ComChannel)
                   .With()
                   .Attribute("ChannelType", "Email")
                   .Attribute("Locator", email);
            }
            string fax = string.IsNullOrEmpty(shipToAddress.Fax) ? _order.OrderedBy.Fax : shipToAddress.Fax;
            if (!string.IsNullOrEmpty(fax))
            {
                personNode
                   .AddNode(Element.ComChannel)
                   .With()
                   .Attribute("ChannelType", "Fax")
                   .Attribute("Locator", fax);
            }

            // The constructor stores this ticket in _jdfTicket, and the Process methods serialize
            // it from there.
            return jdf.Ticket;
        }
    }
}
