/*
 * Builds a JDF intent ticket describing how one order item is to be printed, and writes it to disk
 * as a control file. The constructor derives the file path from the order and item, then calls
 * CreateJdfTicket, which fills the root node and adds MIS details, customer info, delivery and
 * billing contacts, a component, optional media with print settings, layout and folding
 * parameters, and an empty RunList kept in Runlist. Most settings come from GetItemAttributeValue,
 * which checks the item's pricing attributes, then the product's attributes, then a default. The
 * three Process* callbacks then append one RunList part per file, numbered by a shared counter.
 * ExecutionFinished serializes the finished ticket to ControlFilePath, or returns a message when
 * the subscriber lacks the permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using FluentJdf.LinqToJdf;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using FluentJdf.LinqToJdf.Builder.Jdf;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using System.IO;
using FluentJdf.Configuration;
using Infrastructure.Container.CastleWindsor;
using System.Text.RegularExpressions;
using Ellalix.Cyrorel.Tools.AWI.Core;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public class EFIFieryControlFileGenerator : IControlFileGenerator
    {
        /// <summary>
        /// Vendor namespace URI. CreateJdfTicket declares it on the root with the prefix "efi" and
        /// uses it for the FeedDirection and EngineMID media attributes and the Stamping element.
        /// </summary>
        private readonly string EFINamespace = "http://www.efi.com/efijdf";
        /// <summary>
        /// Fallback source for GetItemAttributeValue. If the item gives no value for a key, this
        /// object's Attributes are read, so a null product throws NullReferenceException there.
        /// </summary>
        private readonly ProductData _product = null;
        /// <summary>
        /// Intent builder created in CreateJdfTicket; every resource in the ticket is added through
        /// it.
        /// </summary>
        private IJdfNodeBuilder _jdfResourceBuilder;
        /// <summary>
        /// One-based Run counter shared by all three Process* methods and never reset. Two
        /// generated files followed by one uploaded file get Run values 1, 2 and 3.
        /// </summary>
        private int runNumber = 1;
        /// <summary>
        /// RunList resource created at the end of CreateJdfTicket. The Process* methods add their
        /// numbered parts beneath it, so it must exist before any of them is called.
        /// </summary>
        public ResourceNodeBuilder Runlist { get; private set; }

        public FluentJdf.LinqToJdf.Ticket JDFTicket { get; }
        public OrderInfo Order { get; }
        public OrderInfoItem OrderItem { get; }
        public bool RenameFiles => false;
        public bool SkipFileDownload => false;
        /// <summary>
        /// Virtual, so a derived generator can report a different control file type.
        /// </summary>
        public virtual ControlFileType Type => ControlFileType.EFIFiery;
        public string ControlFilePath { get; }

        /// <summary>
        /// The assignments must come before CreateJdfTicket, which reads Order, OrderItem and
        /// _product.
        /// </summary>
        public EFIFieryControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath)
        {
            this.Order = order;
            this.OrderItem = item;
            _product = product;

            var itemName = item.ItemName;
            // Removes newline, carriage return, tab, double quote, colon and pipe characters, then
            // trims. For example, "Flyer: A5\r\n" becomes "Flyer A5". A null or empty name is left
            // as is and formats as an empty segment.
            if (!string.IsNullOrEmpty(itemName))
                itemName = itemName.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("\t", string.Empty).Replace("\"", string.Empty).Replace(":", string.Empty).Replace("|", "").Trim();

            // Only the generated file name passes through CleanName; the folder argument is joined
            // unchanged. Order 1234, item seq 2 and name "Flyer A5" give "1234-2-Flyer A5.jdf"
            // inside controlFilePath.
            ControlFilePath = Path.Combine(controlFilePath, CleanName(string.Format("{0}-{1}-{2}.jdf", order.OrderNumber, item.Seq, itemName)));
            JDFTicket = CreateJdfTicket();
        }

        /// <summary>
        /// Removes every character returned by Path.GetInvalidFileNameChars or
        /// Path.GetInvalidPathChars, one Replace per character. A character present in both lists
        /// is simply removed again with no further effect.
        /// </summary>
        private string CleanName(string name)
        {
            var invalidSymbols = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            for (int i = 0; i < invalidSymbols.Length; i++)
            {
                char invalidSymbol = invalidSymbols[i];
                name = name.Replace(invalidSymbol.ToString(), "");
            }
            return name;
        }

        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {
            // do nothing
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, spaces, underscores and hyphens, then turns each space
        /// into a hyphen. "Order 12-1 Flyer: A5" becomes "Order-12-1-Flyer-A5". Two spaces in a row
        /// give two hyphens, and a string with no allowed characters becomes empty.
        /// </summary>
        private string ConvertToNMTOKEN(string source)
        {
            var regex = new Regex("[^a-zA-Z0-9 _-]");
            return regex.Replace(source, string.Empty).Replace(" ", "-");
        }

        /// <summary>
        /// Adds one RunList part per file name. Each part gets Run set to the shared runNumber and
        /// holds a LayoutElement with a PDF FileSpec whose URL is the file name, or empty for a
        /// null entry. A null generatedFileNames throws at Any().
        /// </summary>
        public virtual void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            // Generated names win when there are any. For example, no generated names and
            // sourceFiles {"a.pdf", "b.pdf"} add two parts.
            var files = generatedFileNames.Any() ? generatedFileNames : sourceFiles;
            if (files.Length > 0)
            {
                foreach (var fileName in files)
                {
                    this.Runlist
                        .AddNode(Element.RunList)
                        .With()
                        .Attribute("Run", runNumber.ToString())
                        .AddNode(Element.LayoutElement)
                        .With()
                        .Attribute("Class", "Parameter")
                        .Attribute("Status", "Available")
                        .AddNode(Element.FileSpec)
                        .With()
                        .Attribute("MimeType", "application/pdf")
                        .Attribute("URL", fileName ?? "");

                    // Advances the shared counter so the next part, from any Process* method, gets
                    // the next Run number.
                    runNumber ++;
                }
            }
        }

        /// <summary>
        /// Builds RunList parts exactly as ProcessGeneratedFile does, drawing on the same counter.
        /// </summary>
        public virtual void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            var files = generatedFileNames.Any() ? generatedFileNames : sourceFiles;
            if (files.Length > 0)
            {
                foreach (var fileName in files)
                {
                    this.Runlist
                        .AddNode(Element.RunList)
                        .With()
                        .Attribute("Run", runNumber.ToString())
                        .AddNode(Element.LayoutElement)
                        .With()
                        .Attribute("Class", "Parameter")
                        .Attribute("Status", "Available")
                        .AddNode(Element.FileSpec)
                        .With()
                        .Attribute("MimeType", "application/pdf")
                        .Attribute("URL", fileName ?? "");

                    runNumber ++;
                }
            }
        }

        /// <summary>
        /// Builds RunList parts exactly as ProcessGeneratedFile does, drawing on the same counter.
        /// </summary>
        public virtual void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            var files = generatedFileNames.Any() ? generatedFileNames : sourceFiles;
            if (files.Length > 0)
            {
                foreach (var fileName in files)
                {
                    this.Runlist
                       .AddNode(Element.RunList)
                       .With()
                       .Attribute("Run", runNumber.ToString())
                       .AddNode(Element.LayoutElement)
                       .With()
                       .Attribute("Class", "Parameter")
                       .Attribute("Status", "Available")  
                       .AddNode(Element.FileSpec)
                       .With()
                       .Attribute("MimeType", "application/pdf")
                       .Attribute("URL", fileName ?? "");

                    runNumber ++;
                }
            }
        }

        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        {
            // do nothing
        }


        /// <summary>
        /// When the current subscriber's CanUseCanon permission is true, writes the ticket text to
        /// ControlFilePath, replacing any existing file, and returns an empty array. Otherwise
        /// nothing is written and one message is returned. Parts added after this call are not in
        /// the file.
        /// </summary>
        public virtual string[] ExecutionFinished(Guid executionID)
        {       
            var messages = new List<string>();
            if (ApplicationContext.CurrentSubscriber.Permissions.CanUseCanon)
                File.WriteAllText(ControlFilePath, this.JDFTicket.ToString());
            else
            {
                messages.Add("JMF: Subscriber does not have access to EFI JDF Control File");        
            }
            return messages.ToArray();
        }

        /// <summary>
        /// Looks up a setting in three steps. First, the item's pricing attributes, matched on the
        /// key's ToString ignoring case. Second, the product's attributes, matched on
        /// AttributeName. Third, defaultValue. If the item has "JDF_CostType" = "Internal", the
        /// result is "Internal"; if neither source has the key, "jdf_costtype" with default
        /// "Chargeable" yields "Chargeable".
        /// </summary>
        internal string GetItemAttributeValue(string key, string defaultValue = "")
        {
            string value = null;
            if (this.OrderItem.PricingParameters?.Attributes != null)
            {
                // The first match is converted with Convert.ToString, so a missing match gives
                // null and moves on to the product lookup.
                if (this.OrderItem.PricingParameters?.Attributes?.Count > 0)
                    value = Convert.ToString(this.OrderItem.PricingParameters.Attributes
                        .Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase))
                        .Select(x => x.Value).FirstOrDefault());
            }

            // An empty item value also falls through to the product, not only a missing one.
            if (string.IsNullOrEmpty(value))
                value = _product.Attributes
                    .Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => x.AttributeValue)
                    .FirstOrDefault();

            // Only null becomes the default. A product attribute whose value is an empty string is
            // returned as empty.
            return value ?? defaultValue;
        }

        /// <summary>
        /// Creates the ticket in a fixed order: library setup, root attributes, then input and
        /// output resources. The RunList is created last and stored in Runlist so that later file
        /// callbacks can extend it.
        /// </summary>
        private Ticket CreateJdfTicket()
        {
            XNamespace efiNs = EFINamespace;

            try
            {
                // Any setup failure is rethrown as a plain Exception whose message joins the
                // original message, the inner exception text and the stack trace; the original is
                // not attached as its inner exception.
                ConfigurationExtensions.UseCastleWindsor(Infrastructure.Core.Configuration.Settings);

                FluentJdfLibrary.Settings.ResetToDefaults();
            }
            catch (Exception x)
            {
                throw new Exception(x.Message + x.InnerException?.ToString() + x.StackTrace);
            }

            // Falls back to ItemName when ProductName is null, and appends the delivery date only
            // when one is set. Without a date the string ends in a space, so "Order 1234-2 Flyer "
            // becomes "Order-1234-2-Flyer-" after ConvertToNMTOKEN.
            var descriptiveName = $"Order {Order.OrderNumber}-{OrderItem.Seq} {(OrderItem.ProductName ?? OrderItem.ItemName)} {OrderItem.RequestedDelivery?.ToLongDateString()}";

            _jdfResourceBuilder = Ticket.CreateIntent();
            // Marks the root as a Combined process covering five process types, in Waiting status,
            // version 1.3, with JobID set to the order number and JobPartID to the item seq.
            _jdfResourceBuilder.Ticket.Root
                                           .AddNamespace("efi", EFINamespace)
                                           .SetDescriptiveName(ConvertToNMTOKEN(descriptiveName))
                                           .SetJobPartId(null)
                                           .SetJdfType("Combined")
                                           .SetTypeAndTypes(new string[] { "LayoutPreparation", "Imposition", "Interpreting", "Rendering", "DigitalPrinting" })
                                           .SetStatus(JdfStatus.Waiting)
                                           .SetVersion("1.3")
                                           .SetJobId(Order.OrderNumber.ToString())
                                           .SetJobPartId(OrderItem.Seq.ToString())
                                           .SetAttributeValue("Type", "Combined");

            _jdfResourceBuilder.Ticket.Root.SetAttributeValue("Category", "DigitalPrinting");
            _jdfResourceBuilder.Ticket.Root.SetAttributeValue("Activation", "Active");
            _jdfResourceBuilder.Ticket.Root.SetAttributeValue("ICSVersions", "IDP_L1-1.0 Base_L1-1.0");
            
            // The preset is written as the pair "FieryJobPresets <value>" and only when one is
            // configured; otherwise NamedFeatures is absent.
            var namedFeatures = GetItemAttributeValue("jdf_efi_fieryworkflowpreset", "");
            if (!string.IsNullOrEmpty(namedFeatures))
                _jdfResourceBuilder.Ticket.Root.SetAttributeValue("NamedFeatures", "FieryJobPresets " + namedFeatures);

            //setup MIS details
            var costType = GetItemAttributeValue("jdf_costtype", "Chargeable");
            var deviceOperationMode = GetItemAttributeValue("jdf_deviceoperationmode", "Productive");         
            var workType = GetItemAttributeValue("jdf_worktype", "Original");
            var workTypeDetails = GetItemAttributeValue("jdf_worktypedetails", "CustomerRequest");

            // NodeInfo carrying MISDetails. Each of the four values can be overridden per item or
            // product; otherwise the defaults Chargeable, Productive, Original and CustomerRequest
            // apply.
            _jdfResourceBuilder
                .WithInput()
                .NodeInfo()
                .With()
                .Attribute("Class", "Parameter")
                .Attribute("Status", "Available")
                .AddNode(Element.MISDetails)
                .With()
                .Attribute("Class", "Parameter")
                .Attribute("CostType", costType)
                .Attribute("DeviceOperationMode", deviceOperationMode)
                .Attribute("WorkType", workType)
                .Attribute("WorkTypeDetails", workTypeDetails);

            //CustomerInfo
            var billingCode = GetItemAttributeValue("jdf_billingcode", "");
            var billingProjectId = GetItemAttributeValue("jdf_customerprojectid", "");

            // CustomerID uses MisId, then Login, then Email, skipping only null values.
            // CustomerProjectID is always written, even when empty, while BillingCode appears only
            // when it is non-empty.
            var customerInfoBuilder = _jdfResourceBuilder.WithInput().CustomerInfo();
            customerInfoBuilder.With()
               .Attribute("Status", "Available")
               .Attribute("Status", "Available")
               .Attribute("CustomerJobName", OrderItem.ProductName ?? OrderItem.ItemName)
               .Attribute("CustomerID", Order.OrderedBy.MisId ?? Order.OrderedBy.Login ?? Order.OrderedBy.Email)
               .Attribute("CustomerProjectID", billingProjectId);
            if (!string.IsNullOrEmpty(billingCode))
                customerInfoBuilder.With().Attribute("BillingCode", billingCode);

            //shipping
            var shippingInfoBuilder = _jdfResourceBuilder.WithInput().Contact();
            // Delivery contact. Its company, person, phone and email each use the item's ship-to
            // data first and fall back to the order's bill-to or ordering user.
            shippingInfoBuilder.With()
                .Attribute("Class", "Parameter")
                .Attribute("ContactTypes", "Delivery")
                .Attribute("Status", "Available");
            // Uses the ship-to business name, trimmed, or the bill-to business when the ship-to
            // one is empty. The department is an empty string when the user has no UserSiteCust.
            shippingInfoBuilder.With().AddNode(Element.Company)
                .With()
                .Attribute("Class", "Parameter")
                .Attribute("OrganizationName", string.IsNullOrEmpty(OrderItem.ShipTo.Business) ? Order.BillTo.Business?.Trim() : OrderItem.ShipTo.Business?.Trim())
                .AddNode(Element.OrganizationalUnit)
                .With()
                .Attribute("OrganizationalUnit", Order.OrderedBy.UserSiteCust != null ? Order.OrderedBy.UserSiteCust.DepartmentName : "");
            // Both names switch to the ordering user's names when the ship-to first name is empty.
            shippingInfoBuilder.With().AddNode(Element.Person)
                .With()
                .Attribute("FirstName", string.IsNullOrEmpty(OrderItem.ShipTo?.FirstName) ? Order.OrderedBy.FirstName : OrderItem.ShipTo?.FirstName)
                .Attribute("FamilyName", string.IsNullOrEmpty(OrderItem.ShipTo?.FirstName) ? Order.OrderedBy.LastName : OrderItem.ShipTo?.LastName);
            // Joins three address lines with single spaces and trims only the ends. "1 Main St",
            // "" and "Suite 4" give "1 Main St  Suite 4", with a double space inside.
            shippingInfoBuilder.With().AddNode(Element.Address)
                .With()
                .Attribute("Street", (OrderItem.ShipTo.Address1 + " " + OrderItem.ShipTo.Address2 + " " + OrderItem.ShipTo.Address3).Trim())
                .Attribute("City", OrderItem.ShipTo.City)
                .Attribute("PostalCode", OrderItem.ShipTo.Postal)
                .Attribute("Country", OrderItem.ShipTo.Country);
            // Ship-to phone, else the ordering user's phone, else an empty string. The email
            // channel below follows the same order.
            shippingInfoBuilder.With().AddNode(Element.ComChannel)
                .With()
                .Attribute("Locator", string.IsNullOrEmpty(OrderItem.ShipTo.Phone) ? (string.IsNullOrEmpty(Order.OrderedBy.Phone) ? "" : Order.OrderedBy.Phone) : OrderItem.ShipTo.Phone)
                .Attribute("ChannelType", "Phone");
            shippingInfoBuilder.With().AddNode(Element.ComChannel)
                .With()
                .Attribute("Locator", string.IsNullOrEmpty(OrderItem.ShipTo.Email) ? (string.IsNullOrEmpty(Order.OrderedBy.Email) ? "" : Order.OrderedBy.Email) : OrderItem.ShipTo.Email)
                .Attribute("ChannelType", "Email");

            // Links CustomerInfo to the delivery contact through a ContactRef whose rRef is that
            // contact's ID attribute.
            if (shippingInfoBuilder != null)
                customerInfoBuilder.With().AddNode(Element.ContactRef).With().Attribute("rRef", shippingInfoBuilder.Element.GetAttributeValueOrEmpty("ID"));

            //billing
            var billingInfoBuilder = _jdfResourceBuilder.WithInput().Contact();
            // Billing contact. It is built like the delivery contact but takes its data from the
            // order's bill-to address.
            billingInfoBuilder.With()
                .Attribute("Class", "Parameter")
                .Attribute("ContactTypes", "Billing")
                .Attribute("Status", "Available");
            // The organization name is the bill-to business only when the ship-to business is
            // empty; otherwise it is written as an empty string.
            billingInfoBuilder.With().AddNode(Element.Company)
                .With()
                .Attribute("Class", "Parameter")
                .Attribute("OrganizationName", string.IsNullOrEmpty(OrderItem.ShipTo.Business) ? Order.BillTo.Business : "");

            // The ?? falls back only on null, so an empty bill-to name is kept as empty.
            billingInfoBuilder.With().AddNode(Element.Person)
                .With()
                .Attribute("FirstName", Order.BillTo.FirstName ?? Order.OrderedBy.FirstName)
                .Attribute("FamilyName", Order.BillTo.LastName ?? Order.OrderedBy.LastName);
            billingInfoBuilder.With().AddNode(Element.Address)
                .With()
                .Attribute("Street", (Order.BillTo.Address1 + " " + Order.BillTo.Address2 + " " + Order.BillTo.Address3).Trim())
                .Attribute("City", Order.BillTo.City)
                .Attribute("PostalCode", Order.BillTo.Postal)
                .Attribute("Country", Order.BillTo.Country);
            billingInfoBuilder.With().AddNode(Element.ComChannel)
                .With()
                .Attribute("Locator", string.IsNullOrEmpty(Order.BillTo.Phone) ? (string.IsNullOrEmpty(Order.OrderedBy.Phone) ? "" : Order.OrderedBy.Phone) : Order.BillTo.Phone)
                .Attribute("ChannelType", "Phone");
            billingInfoBuilder.With().AddNode(Element.ComChannel)
                .With()
                .Attribute("Locator", string.IsNullOrEmpty(Order.BillTo.Email) ? (string.IsNullOrEmpty(Order.OrderedBy.Email) ? "" : Order.OrderedBy.Email) : Order.BillTo.Email)
                .Attribute("ChannelType", "Email");

      
            // Second ContactRef, so CustomerInfo references the delivery contact first and then
            // the billing contact.
            if (billingInfoBuilder != null)
                customerInfoBuilder.With().AddNode(Element.ContactRef).With().Attribute("rRef", billingInfoBuilder.Element.GetAttributeValueOrEmpty("ID"));
            
            
            //COMPONENT
            var componentType = GetItemAttributeValue("jdf_componenttype", "FinalProduct");
            var componentOrientation = GetItemAttributeValue("jdf_componentorientation", "");
            // Output Component with ComponentType defaulting to FinalProduct. Orientation is added
            // only when configured.
            var componentBuilder = _jdfResourceBuilder.WithOutput().Component();
            componentBuilder
                   .With()
                   .Attribute("Status", "Available")
                   .Attribute("ComponentType", componentType);

            if (!string.IsNullOrEmpty(componentOrientation))
                   componentBuilder.With().Attribute("Orientation", componentOrientation);


            //MEDIA            
            var mediaDim = GetItemAttributeValue("jdf_media_dimension", "");
            var mediaBackCoating = GetItemAttributeValue("jdf_media_backcoatings", "");
            var mediaTypeDetails = GetItemAttributeValue("jdf_media_typedetails", "");
            var mediaType = GetItemAttributeValue("jdf_media_type", "");
            var mediaFeedDirection = GetItemAttributeValue("jdf_media_efifeeddirection", "");
            var mediaEngineMID = GetItemAttributeValue("jdf_media_efifeenginemid", "");
            var mediaFrontCoating = GetItemAttributeValue("jdf_media_frontcoatings", "");

            var mediaUnit = GetItemAttributeValue("jdf_media_mediaunit", "");
            var mediaOpacity = GetItemAttributeValue("jdf_media_opacity", "");
            var mediaWeight = GetItemAttributeValue("jdf_media_wheight", "");
            var mediaLocation = GetItemAttributeValue("jdf_media_location", "");
            var mediaProductId = GetItemAttributeValue("jdf_media_productid", "");
            var mediaDescriptiveName = GetItemAttributeValue("jdf_media_descriptivename", "");

            // Stays null unless a media dimension is configured. In that case all other media keys
            // are ignored and, below, no DigitalPrintingParams resource is added either.
            ResourceNodeBuilder mediaBuilder = null;      
            if (!string.IsNullOrEmpty(mediaDim))
            {
                mediaBuilder = _jdfResourceBuilder.WithInput().Media();
                // Class, DescriptiveName (possibly empty), Dimension and Status are always
                // written; every other media attribute is added only when non-empty.
                mediaBuilder
                   .With()                  
                   .Attribute("Class", "Consumable")
                   .Attribute("DescriptiveName", mediaDescriptiveName)
                   .Attribute("Dimension", mediaDim)
                   .Attribute("Status", "Available");

                if (!string.IsNullOrEmpty(mediaBackCoating))
                    mediaBuilder.With().Attribute("BackCoatings", mediaBackCoating);
                if (!string.IsNullOrEmpty(mediaType))
                    mediaBuilder.With().Attribute("MediaType", mediaType);
                if (!string.IsNullOrEmpty(mediaTypeDetails))
                    mediaBuilder.With().Attribute("MediaTypeDetails", mediaTypeDetails);
                // FeedDirection and EngineMID are qualified with the vendor namespace rather than
                // the JDF one.
                if (!string.IsNullOrEmpty(mediaFeedDirection))
                    mediaBuilder.With().Attribute(efiNs + "FeedDirection", mediaFeedDirection);
                if (!string.IsNullOrEmpty(mediaEngineMID))
                    mediaBuilder.With().Attribute(efiNs + "EngineMID", mediaEngineMID);
                if (!string.IsNullOrEmpty(mediaFrontCoating))
                    mediaBuilder.With().Attribute("FrontCoatings", mediaFrontCoating);
                if (!string.IsNullOrEmpty(mediaUnit))
                    mediaBuilder.With().Attribute("MediaUnit", mediaUnit);
                if (!string.IsNullOrEmpty(mediaOpacity))
                    mediaBuilder.With().Attribute("Opacity", mediaOpacity);
                if (!string.IsNullOrEmpty(mediaWeight))
                    mediaBuilder.With().Attribute("Weight", mediaWeight);
                if (!string.IsNullOrEmpty(mediaProductId))
                    mediaBuilder.With().Attribute("ProductID", mediaProductId);
                // The location is written as a child Location element, not as an attribute.
                if (!string.IsNullOrEmpty(mediaLocation))
                    mediaBuilder.AddNode(Element.Location).With().Attribute("LocationName", mediaLocation);                  
            }

            //DIGITAL PRINT PARAMS
            var collate = GetItemAttributeValue("jdf_digitalprintparams_collate", "None");
            var outputBin = GetItemAttributeValue("jdf_digitalprintparams_outputbin", "AutoSelect");
            var pageDelivery = GetItemAttributeValue("jdf_digitalprintparams_pagedelivery", "SameOrderFaceUp");
            var copyProtect = GetItemAttributeValue("jdf_digitalprintparams_eficopy", "");

            // Print parameters exist only alongside media and point to it through a MediaRef whose
            // rRef is the media's ID. Collate, OutputBin and PageDelivery default to None,
            // AutoSelect and SameOrderFaceUp.
            if (mediaBuilder != null)
            {
                var digitalprintParamsBuilder = _jdfResourceBuilder.WithInput().DigitalPrintingParams();
                digitalprintParamsBuilder
                 .With()
                 .Attribute("Class", "Parameter")
                 .Attribute("Collate", collate)
                 .Attribute("OutputBin", outputBin)
                 .Attribute("PageDelivery", pageDelivery)
                 .Attribute("PartIDKeys", "RunIndex")
                 .Attribute("Status", "Available")
                 .AddNode(Element.MediaRef).With().Attribute("rRef", mediaBuilder.Element.GetAttributeValueOrEmpty("ID"));

                // Adds a vendor-namespace Stamping child carrying CopyProtect, only when a value
                // is set.
                if (!string.IsNullOrEmpty(copyProtect))
                    digitalprintParamsBuilder.AddNode(XNamespace.Get(this.EFINamespace) + "Stamping").With().Attribute("CopyProtect", copyProtect);
            }

            //LAYOUT PREP
            var bindingEdge = GetItemAttributeValue("jdf_layout_bindingedge", "Left");
            // Always added. BindingEdge defaults to Left.
            var layoutPrepParamsBuilder = _jdfResourceBuilder.WithInput().LayoutPreparationParams();
            layoutPrepParamsBuilder
               .With()
               .Attribute("Class", "Parameter")
               .Attribute("Status", "Available")
               .Attribute("BindingEdge", bindingEdge);

            //FOLDING
            var foldCatalog = GetItemAttributeValue("jdf_folding", "");
            // FoldingParams appear only when a fold catalog value is configured.
            if (!string.IsNullOrEmpty(foldCatalog))
            {
                var foldingParamsBuilder = _jdfResourceBuilder.WithInput().FoldingParams();
                foldingParamsBuilder
                     .With()
                     .Attribute("Class", "Parameter")
                     .Attribute("FoldCatalog", foldCatalog)
                     .Attribute("Status", "Available");
            }

            //RUNLIST
            var npages = GetItemAttributeValue("jdf_runlist_npages", ((int)OrderItem.Quantity).ToString());
            // NPage defaults to the item quantity cast to int, so a quantity of 250 gives "250".
            // The builder is stored so that the Process* methods can add parts to it.
            this.Runlist = _jdfResourceBuilder.WithInput().RunList();
            this.Runlist
                                              .With()
                                              .Attribute("NPage", npages)
                                              .Attribute("Status", "Available");

            // Sets Amount on the ComponentLink to the same int-cast quantity, replacing any
            // existing Amount.
            _jdfResourceBuilder.Ticket.SelectJDFDescendant("ComponentLink", true)
                               .AddOrReplaceAttribute(new XAttribute("Amount", ((int)OrderItem.Quantity).ToString()));
       
            // The returned ticket still has an empty RunList; it is completed by the Process*
            // calls and written out only by ExecutionFinished.
            return _jdfResourceBuilder.Ticket;
        }
    }
}
