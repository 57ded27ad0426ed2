/*
 * Builds, or adds to, an XML control file for one execution that lists print products, each
 * pointing at shared colour, ink and stock resources. The constructor creates a new document, or
 * loads the file already saved under the same execution ID. It then works out the display colour,
 * ink set and stock from the item's options, adds only the resources not already in the file, and
 * keeps their IDs in fields. Each Process call appends one product per generated file name that
 * refers to those IDs, and OrderItemProcessed writes the document back to disk. Option values come
 * from the item's pricing parameters first, then the product's attributes, then hard-coded
 * defaults.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    /// <summary>
    /// Each instance is bound to one order item and its product. Instances that share an execution
    /// ID write to the same file, so each reopens whatever an earlier one has saved.
    /// </summary>
    public class MetrixControlFileGenerator : IControlFileGenerator
    {
        /// <summary>
        /// The culture chooses the Units attribute of a new file and formats the required quantity.
        /// </summary>
        private readonly CultureInfo _culture;
        private readonly OrderInfo _order;
        private readonly OrderInfoItem _item;
        private readonly ProductData _product;

        /// <summary>
        /// The whole document stays in memory and reaches disk only when OrderItemProcessed saves
        /// it.
        /// </summary>
        private readonly XmlDocument _xml;
        /// <summary>
        /// In a new file, resources are appended under the root element and products under the
        /// Project element.
        /// </summary>
        private readonly XmlElement _resourcePool;
        private readonly XmlElement _productPool;

        /// <summary>
        /// These IDs are set once in the constructor and referenced by rRef from every product this
        /// instance adds.
        /// </summary>
        private readonly string _rgbColorRef;
        /// <summary>
        /// Holds either one spot ink ID or the four process ink IDs.
        /// </summary>
        private readonly string[] _inkRefs;
        private readonly string _stockRef;

        public bool SkipFileDownload => false;

        public bool RenameFiles => false;

        public ControlFileType Type => ControlFileType.Metrix;

        public string ControlFilePath
        {
            get;
        }

        public MetrixControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, CultureInfo culture, Guid executionID)
        {
            this._culture = culture;
            this._order = order;
            this._item = item;
            this._product = product;

            // The file name depends only on the execution ID, which is how all items of one
            // execution end up in the same control file.
            ControlFilePath = Path.Combine(controlFilePath, string.Format("Metrix-{0}.mxml", executionID));

            this._xml = new XmlDocument();

            if (!File.Exists(ControlFilePath))
            {
                XmlElement xmlElemMetrixXML = this.CreateElement("MetrixXML");
                xmlElemMetrixXML.Attributes.Append(this.CreateAttribute("xmlns", "http://www.lithotechnics.com"));
                xmlElemMetrixXML.Attributes.Append(this.CreateAttribute("SchemaVersion", "1.5"));
                // A new file gets a fresh random DocumentVersion.
                xmlElemMetrixXML.Attributes.Append(this.CreateAttribute("DocumentVersion", System.Guid.NewGuid().ToString()));
                // Only the exact culture name "en-US" gives Inches; any other, such as "en-GB",
                // gives Millimeters. Trim sizes, bleeds and thickness from the options are written
                // without conversion, so they must already be in these units.
                xmlElemMetrixXML.Attributes.Append(this.CreateAttribute("Units", _culture.Name.Equals("en-US") ? "Inches" : "Millimeters"));

                this._resourcePool = this.CreateElement("ResourcePool");
                xmlElemMetrixXML.AppendChild(this._resourcePool);

                // The product pool is created here but attached under Project below, not under the
                // root element.
                this._productPool = this.CreateElement("ProductPool");

                XmlElement xmlElemProject = this.CreateElement("Project");
                // The project ID combines the brand name with the UTC time to the second.
                xmlElemProject.Attributes.Append(this.CreateAttribute("ProjectID", string.Format("MXML-{0}-{1:yyyy-MM-dd-HH-mm-ss}", ApplicationContext.BrandInfo.BrandName, DateTime.UtcNow)));
                xmlElemProject.AppendChild(_productPool);

                xmlElemMetrixXML.AppendChild(xmlElemProject);

                this._xml.AppendChild(xmlElemMetrixXML);
            }
            else
            {
                // A reopened file keeps its original units, project ID and document version. New
                // products and resources are added to its existing pools, in its namespace like
                // every element created here.
                this._xml.Load(ControlFilePath);

                this._resourcePool = (XmlElement)this._xml.GetElementsByTagName("ResourcePool")[0];
                this._productPool = (XmlElement)this._xml.GetElementsByTagName("ProductPool")[0];
            }

            // resources for each product parsed from options
            var rgbColors = this.GetItemAttributeValue("metrix_DisplayColor", "255,255,0").Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            // The colour option needs at least three comma-separated parts, else the default
            // yellow is used, and any beyond the third are ignored. For example "255, 128,0"
            // gives the ID RGB_255_128_0.
            if (rgbColors.Length < 3)
                rgbColors = new[] { "255", "255", "0" };
            this._rgbColorRef = string.Format("RGB_{0}_{1}_{2}", rgbColors[0], rgbColors[1], rgbColors[2]);

            // The ID is searched for across the whole document. The element is reused only if the
            // first match is an RGBColor, so items with the same colour share one resource.
            var rgbColorNodes = this._xml.SelectNodes(string.Format("//*[@ID='{0}']", this._rgbColorRef));

            var rgbColorNode = rgbColorNodes.Count > 0 && rgbColorNodes[0].Name.Equals("RGBColor") ? (XmlElement)rgbColorNodes[0] : null;
            if (rgbColorNode == null)
            {
                rgbColorNode = this.CreateElement("RGBColor");
                rgbColorNode.Attributes.Append(this.CreateAttribute("ID", this._rgbColorRef));
                rgbColorNode.Attributes.Append(this.CreateAttribute("Red", rgbColors[0]));
                rgbColorNode.Attributes.Append(this.CreateAttribute("Green", rgbColors[1]));
                rgbColorNode.Attributes.Append(this.CreateAttribute("Blue", rgbColors[2]));
                this._resourcePool.AppendChild(rgbColorNode);
            }

            // There is no default, so a missing option gives an empty string, which splits into no
            // parts and selects the process inks.
            var cmykInk = this.GetItemAttributeValue("metrix_CMYKInk");
            if (cmykInk.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Length >= 4)
            {
                // A custom ink needs four values and becomes a single spot ink; with fewer the
                // process inks below are used. For example "0,100,50,0" gives CMYK_0_100_50_0
                // and INK_0_100_50_0.
                var cmyk = cmykInk.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                // The colour and the ink get separate IDs so that the ink can refer to the colour
                // through CMYKColorRef.
                var cmykColorRef = string.Format("CMYK_{0}_{1}_{2}_{3}", cmyk[0], cmyk[1], cmyk[2], cmyk[3]);
                var inkId = string.Format("INK_{0}_{1}_{2}_{3}", cmyk[0], cmyk[1], cmyk[2], cmyk[3]);
                var inkNodes = _xml.SelectNodes(string.Format("//*[@ID='{0}']", inkId));
                // Only the ink ID is checked. If the Ink exists, its CMYKColor is taken to exist
                // too and neither is added again.
                var cmykInkNode = inkNodes.Count > 0 && inkNodes[0].Name.Equals("Ink") ? (XmlElement)inkNodes[0] : null;
                if (cmykInkNode == null)
                {
                    XmlElement xmlElemCMYKColor = this.CreateElement("CMYKColor");
                    xmlElemCMYKColor.Attributes.Append(this.CreateAttribute("ID", cmykColorRef));
                    xmlElemCMYKColor.Attributes.Append(this.CreateAttribute("Cyan", cmyk[0]));
                    xmlElemCMYKColor.Attributes.Append(this.CreateAttribute("Magenta", cmyk[1]));
                    xmlElemCMYKColor.Attributes.Append(this.CreateAttribute("Yellow", cmyk[2]));
                    xmlElemCMYKColor.Attributes.Append(this.CreateAttribute("Black", cmyk[3]));
                    this._resourcePool.AppendChild(xmlElemCMYKColor);

                    XmlElement xmlElemCMYKColorRef = this.CreateElement("CMYKColorRef");
                    xmlElemCMYKColorRef.Attributes.Append(this.CreateAttribute("rRef", cmykColorRef));

                    cmykInkNode = this.CreateElement("Ink");
                    cmykInkNode.Attributes.Append(this.CreateAttribute("ID", inkId));
                    cmykInkNode.Attributes.Append(this.CreateAttribute("Name", inkId));
                    cmykInkNode.Attributes.Append(this.CreateAttribute("Type", "SpotColor"));
                    cmykInkNode.AppendChild(xmlElemCMYKColorRef);

                    this._resourcePool.AppendChild(cmykInkNode);
                }
                this._inkRefs = new[] { inkId };
            }
            else
            {
                // Each process ink is 100 in its own channel and 0 in the others. For example,
                // Magenta gives CMYKColor CMYK_Magenta with Cyan 0, Magenta 100, Yellow 0 and
                // Black 0, and ink INK_Magenta of Type ProcessMagenta named Magenta.
                var colors = new[] { "Cyan", "Magenta", "Yellow", "Black" };
                foreach (var color in colors)
                {
                    var cmykColorRef = string.Format("CMYK_{0}", color);
                    var inkId = string.Format("INK_{0}", color);

                    var nodeList = this._xml.SelectNodes(string.Format("//*[@ID='{0}']", inkId));
                    XmlElement inkNode = nodeList.Count > 0 && nodeList[0].Name.Equals("Ink") ? (XmlElement)nodeList[0] : null;
                    if (inkNode == null)
                    {
                        XmlElement xmlElemCMYKColor = this.CreateElement("CMYKColor");
                        xmlElemCMYKColor.Attributes.Append(this.CreateAttribute("ID", cmykColorRef));
                        xmlElemCMYKColor.Attributes.Append(this.CreateAttribute("Cyan", "Cyan".Equals(color) ? "100" : "0"));
                        xmlElemCMYKColor.Attributes.Append(this.CreateAttribute("Magenta", "Magenta".Equals(color) ? "100" : "0"));
                        xmlElemCMYKColor.Attributes.Append(this.CreateAttribute("Yellow", "Yellow".Equals(color) ? "100" : "0"));
                        xmlElemCMYKColor.Attributes.Append(this.CreateAttribute("Black", "Black".Equals(color) ? "100" : "0"));
                        this._resourcePool.AppendChild(xmlElemCMYKColor);

                        XmlElement xmlElemCMYKColorRef = this.CreateElement("CMYKColorRef");
                        xmlElemCMYKColorRef.Attributes.Append(this.CreateAttribute("rRef", cmykColorRef));

                        inkNode = this.CreateElement("Ink");
                        inkNode.Attributes.Append(this.CreateAttribute("ID", inkId));
                        inkNode.Attributes.Append(this.CreateAttribute("Name", color));
                        inkNode.Attributes.Append(this.CreateAttribute("Type", string.Format("Process{0}", color)));
                        inkNode.AppendChild(xmlElemCMYKColorRef);

                        this._resourcePool.AppendChild(inkNode);
                    }
                }
                // The four IDs are stored whether the inks were created here or found in a
                // reopened file.
                this._inkRefs = colors.Select(color => string.Format("INK_{0}", color)).ToArray();
            }

            // Every stock property falls back to a default, so a Stock resource is always produced
            // even when the product defines none.
            var stockDryingTimeMultiplier = this.GetItemAttributeValue("metrix_DryingTimeMultiplier", "1");
            var stockGrade = this.GetItemAttributeValue("metrix_Grade", "1");
            var stockName = this.GetItemAttributeValue("metrix_stockName", "Undefined");
            var stockThickness = this.GetItemAttributeValue("metrix_Thickness", "0.1");
            var stockVendor = this.GetItemAttributeValue("metrix_Vendor", "House");
            var stockWeightUnit = this.GetItemAttributeValue("metrix_WeightUnit", "lb");
            var stockWeight = this.GetItemAttributeValue("metrix_Weight", "1");

            // The stock ID is an MD5 hex digest of six of the properties joined with hyphens.
            // Weight is not part of the key, so when a Stock with this ID already exists, it keeps
            // the Weight it was first written with.
            this._stockRef = string.Format("Stock_{0}", this.CalculateMD5Hash(string.Format("{0}-{1}-{2}-{3}-{4}-{5}", stockDryingTimeMultiplier, stockGrade, stockName, stockThickness, stockVendor, stockWeightUnit)));

            var stockNodes = this._xml.SelectNodes(string.Format("//*[@ID='{0}']", this._stockRef));

            // As with colours and inks, the resource is reused only when the first element with
            // this ID is a Stock.
            var stockItem = stockNodes.Count > 0 && stockNodes[0].Name.Equals("Stock") ? (XmlElement)stockNodes[0] : null;
            if (stockItem == null)
            {
                stockItem = this.CreateElement("Stock");
                stockItem.Attributes.Append(this.CreateAttribute("ID", this._stockRef));
                stockItem.Attributes.Append(this.CreateAttribute("DryingTimeMultiplier", stockDryingTimeMultiplier));
                stockItem.Attributes.Append(this.CreateAttribute("Grade", stockGrade));
                stockItem.Attributes.Append(this.CreateAttribute("Name", stockName));
                stockItem.Attributes.Append(this.CreateAttribute("Thickness", stockThickness));
                stockItem.Attributes.Append(this.CreateAttribute("Vendor", stockVendor));
                stockItem.Attributes.Append(this.CreateAttribute("WeightUnit", stockWeightUnit));
                stockItem.Attributes.Append(this.CreateAttribute("Weight", stockWeight));
                this._resourcePool.AppendChild(stockItem);
            }
        }

        /// <summary>
        /// Adds one product per generated file name, tagged "generated" in its MIS_ID. An empty
        /// array adds nothing.
        /// </summary>
        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            foreach (var fileName in generatedFileNames)
            {
                this.AddProduct(fileName, "generated");
            }
        }

        /// <summary>
        /// Adds one product per generated file name, tagged "asset".
        /// </summary>
        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            foreach (var fileName in generatedFileNames)
            {
                this.AddProduct(fileName, "asset");
            }
        }

        /// <summary>
        /// Adds one product per generated file name, tagged "uploaded".
        /// </summary>
        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            foreach (var fileName in generatedFileNames)
            {
                this.AddProduct(fileName, "uploaded");
            }
        }

        /// <summary>
        /// Proof files are tagged "uploaded", the same as uploaded files.
        /// </summary>
        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {
            foreach (var fileName in generatedFileNames)
            {
                this.AddProduct(fileName, "uploaded");
            }
        }

        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        {
            // Overwrites the file with the whole document, including everything loaded from an
            // earlier save, so the next item of the same execution reopens the combined result.
            this._xml.Save(this.ControlFilePath);
        }

        public string[] ExecutionFinished(Guid executionID)
        {
            // The control file is already written per item, so there is nothing to return here.
            return null;
        }

        /// <summary>
        /// Appends one Product element that refers to the colour, stock and ink IDs chosen in the
        /// constructor. The Product is attached to the pool only as the last step, so its number is
        /// still the same in both ID attributes.
        /// </summary>
        private void AddProduct(string fileName, string fileType)
        {

            XmlElement product = this.CreateElement("Product");
            // The number is the count of products already in the pool plus one, counted across all
            // items in the file. For example, order 1001, item Seq 2, with three products already
            // present, gives "1001-2-4".
            product.Attributes.Append(this.CreateAttribute("ID", string.Format("{0}-{1}-{2}", _order.OrderNumber, _item.Seq, _productPool.ChildNodes.Count + 1)));
            // This uses the same count as the ID, followed by the tag passed in by the Process
            // method, for example "ItemId-4-uploaded".
            product.Attributes.Append(this.CreateAttribute("MIS_ID", string.Format("{0}-{1}-{2}", _item.ItemId, _productPool.ChildNodes.Count + 1, fileType)));
            product.Attributes.Append(this.CreateAttribute("ContentFile", fileName));
            product.Attributes.Append(this.CreateAttribute("Type", this.GetItemAttributeValue("metrix_type", "Flat")));
            product.Attributes.Append(this.CreateAttribute("FinishedTrimWidth", this.GetItemAttributeValue("metrix_FinishedTrimWidth", "1")));
            product.Attributes.Append(this.CreateAttribute("FinishedTrimHeight", this.GetItemAttributeValue("metrix_FinishedTrimHeight", "1")));
            // The quantity is converted to an integer and formatted with the instance's culture.
            product.Attributes.Append(this.CreateAttribute("RequiredQuantity", Convert.ToString(Convert.ToInt32(_item.Quantity), _culture)));
            product.Attributes.Append(this.CreateAttribute("Name", _item.ProductName));
            product.Attributes.Append(this.CreateAttribute("Description", _item.ItemName));
            product.Attributes.Append(this.CreateAttribute("Notes", _item.Notes));
            // The item's requested delivery date is used when it is set, otherwise the order date;
            // both are written as yyyy-MM-dd.
            product.Attributes.Append(this.CreateAttribute("DueDate", _item.RequestedDelivery.HasValue ? _item.RequestedDelivery.Value.ToString("yyyy-MM-dd") : _order.OrderDate.ToString("yyyy-MM-dd")));

            // Every product of this instance points at the same shared RGBColor resource.
            XmlElement displayColor = this.CreateElement("DisplayColor");
            XmlElement rgbRef = this.CreateElement("RGBColorRef");
            rgbRef.Attributes.Append(this.CreateAttribute("rRef", this._rgbColorRef));
            displayColor.AppendChild(rgbRef);
            product.AppendChild(displayColor);

            XmlElement componentPool = this.CreateElement("ComponentPool");

            XmlElement component = this.CreateElement("Component");
            // Component IDs are new GUIDs, so they differ on every call.
            component.Attributes.Append(this.CreateAttribute("ID", System.Guid.NewGuid().ToString()));

            XmlElement stockRef = this.CreateElement("StockRef");
            stockRef.Attributes.Append(this.CreateAttribute("rRef", this._stockRef));
            component.AppendChild(stockRef);
            componentPool.AppendChild(component);
            product.AppendChild(componentPool);

            XmlElement pagePool = this.CreateElement("PagePool");
            XmlElement pageDefaults = this.CreateElement("PageDefaults");
            // All four bleeds default to 0. BleedRotation is read from the metrix_Rotation option.
            pageDefaults.Attributes.Append(this.CreateAttribute("BleedTop", this.GetItemAttributeValue("metrix_BleedTop", "0")));
            pageDefaults.Attributes.Append(this.CreateAttribute("BleedLeft", this.GetItemAttributeValue("metrix_BleedLeft", "0")));
            pageDefaults.Attributes.Append(this.CreateAttribute("BleedBottom", this.GetItemAttributeValue("metrix_BleedBottom", "0")));
            pageDefaults.Attributes.Append(this.CreateAttribute("BleedRight", this.GetItemAttributeValue("metrix_BleedRight", "0")));
            pageDefaults.Attributes.Append(this.CreateAttribute("BleedRotation", this.GetItemAttributeValue("metrix_Rotation", "0")));

            // Every page default lists the ink IDs chosen in the constructor, so all products of
            // this instance share one ink set.
            foreach (var inkRef in this._inkRefs)
            {
                XmlElement inkRefElement = this.CreateElement("InkRef");
                inkRefElement.Attributes.Append(this.CreateAttribute("rRef", inkRef));
                pageDefaults.AppendChild(inkRefElement);
            }
            pagePool.AppendChild(pageDefaults);

            // int.Parse throws on a value that is not an integer. An odd count is rounded up to
            // even, so the default 1 gives two pages and 3 gives four. A count of 0 adds no Page
            // elements.
            var pageCount = int.Parse(this.GetItemAttributeValue("metrix_pageCount", "1"));
            if (pageCount % 2 != 0)
            {
                pageCount++;
            }

            for (var pageIndex = 0; pageIndex < pageCount; ++pageIndex)
            {
                XmlElement page = this.CreateElement("Page");
                page.Attributes.Append(this.CreateAttribute("Number", string.Format("{0}", pageIndex + 1)));
                pagePool.AppendChild(page);
            }
            product.AppendChild(pagePool);
            _productPool.AppendChild(product);
        }

        /// <summary>
        /// Every element is created in the namespace declared on the root element, so new elements
        /// match those in a reopened file.
        /// </summary>
        private XmlElement CreateElement(string name)
        {
            return this._xml.CreateElement(name, "http://www.lithotechnics.com");
        }

        private XmlAttribute CreateAttribute(string name, string value)
        {
            // Attributes are created without a namespace prefix.
            XmlAttribute attr = this._xml.CreateAttribute(name);
            attr.Value = value;
            return attr;
        }

        /// <summary>
        /// The input is encoded as ASCII and the digest is written as 32 uppercase hex characters.
        /// Under ASCII encoding, characters outside ASCII become '?', so names that differ only in
        /// such characters get the same hash.
        /// </summary>
        private string CalculateMD5Hash(string input)
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Pricing-parameter keys are compared case-insensitively through their ToString value, and
        /// the first match wins. A null or empty result falls through to the product attributes,
        /// also matched case-insensitively. The default is used only when that lookup returns null,
        /// so a product attribute with an empty value is returned as "".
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
                result = this._product.Attributes.Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.AttributeValue).FirstOrDefault();
            }

            return result ?? defaultValue;
        }
    }
}
