/*
 * Builds one XML estimate for a whole order and writes it to the destination path. The order's own
 * site is fetched over REST for the customer name. Then one jobPart per order item goes under
 * jobParts, with its quantity, price, product settings, cleaned option text, production file links
 * and one shipment. The document is first saved unindented into a StringBuilder, then read back,
 * rewritten with indentation and saved.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Ellalix.Cyrorel.Tools.AWI.Communication.Rest;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;

namespace Ellalix.Cyrorel.Tools.AWI.IntegrationFiles
{
    public class PaceIntegrationFileGenerator : IIntegrationFileGenerator
    {
        /// <summary>
        /// Matches any tag lazily, across line breaks, so each tag in option text can be replaced
        /// with a space.
        /// </summary>
        private readonly Regex _htmlRegex = new Regex("<(.|\n)+?>");
        /// <summary>
        /// A fixed culture writes numbers with a period as the decimal separator on any machine.
        /// </summary>
        private readonly CultureInfo _culture = CultureInfo.GetCultureInfo("en-US");

        public IntegrationFileType Type
        {
            get
            {
                return IntegrationFileType.ePace;
            }
        }

        public void GenerateFileForOrder(OrderInfo order, Site siteinfo, ProductData product, string destinationPath)
        {
            // The customer name comes from the site given by the order's SiteID.
            var orderSite = CyrorelRestAPI.GetSiteInfo(order.SiteID);
            var xml = new XmlDocument();

            // AddElement takes a name, text (null for a container) and a parent; its result is the
            // parent of later elements.
            var jobElm = xml.AddElement("estimate", null, xml);
            xml.AddElement("newJob", "Y", jobElm);

            // Items are sorted by requested delivery, falling back to the order date where none is
            // set, and the latest item's projected ship date is taken. For example, items
            // requesting day 3 and day 9 give the day-9 item's date. First throws if the order has
            // no items.
            var jobPromDate = order.OrderItems.OrderByDescending(x => x.RequestedDelivery ?? order.OrderDate).First().ProjectedShipDate;
            if (!jobPromDate.HasValue)
            {
                // With no projected date, the requested ship date is used, else the order date, so
                // Value below is always set.
                jobPromDate = order.RequestShipDate.HasValue ? order.RequestShipDate : order.OrderDate;
            }

            xml.AddElement("customer", orderSite.SiteName, jobElm);
            xml.AddElement("description", null, jobElm);
            xml.AddElement("billPartsTogether", "1", jobElm);
            xml.AddElement("dateSetup", order.OrderDate.ToString("yyyy-MM-dd"), jobElm);
            // The promise date and the scheduled ship date share this one derived date.
            xml.AddElement("promiseDate", jobPromDate.Value.ToString("yyyy-MM-dd"), jobElm);
            xml.AddElement("scheduledShipDate", jobPromDate.Value.ToString("yyyy-MM-dd"), jobElm);
            xml.AddElement("jobType", "1", jobElm);

            xml.AddElement("adminStatus", "O", jobElm);

            var jobPartsElm = xml.AddElement("jobParts", null, jobElm);
            for (int i = 0; i < order.OrderItems.Length; i++)
            {
                var item = order.OrderItems[i];
                var jobPartElm = xml.AddElement("jobPart", null, jobPartsElm);
                // The inner jobPart holds the item's sequence number, written in the fixed
                // culture.
                xml.AddElement("jobPart", item.Seq.ToString(_culture), jobPartElm);
                xml.AddElement("productionStatus", item.Status, jobPartElm);
                xml.AddElement("qtyOrdered", item.Quantity.ToString(_culture), jobPartElm);
                xml.AddElement("product", item.ProductName, jobPartElm);
                if (item.ItemName != null)
                {
                    xml.AddElement("description", item.ProductName + " - " + item.ItemName, jobPartElm);
                }
                else
                {
                    xml.AddElement("description", item.ProductName, jobPartElm);
                }
                // Written with exactly two decimals, so 12.5 becomes "12.50".
                xml.AddElement("billedAmt", item.Price.Value.ToString("0.00",_culture), jobPartElm);
                xml.AddElement("foldPatternDesc", product.Folding, jobPartElm);
                xml.AddElement("binderyWork", product.Binding, jobPartElm);

                // The first item (i == 0) also gives the template of the estimate element. Every
                // item gets it on its own jobPart.
                if (i == 0)
                {
                        xml.AddElement("itemTemplate", product.MisId, jobElm);
                }
                xml.AddElement("itemTemplate", product.MisId, jobPartElm);

                // Size elements are written only for positive dimensions, so a zero width or
                // height is left out.
                if (product.UploadDimension.Width > 0d)
                {
                    xml.AddElement("finalSizeW", product.UploadDimension.Width.ToString(_culture), jobPartElm);
                }
                if (product.UploadDimension.Height > 0d)
                {
                    xml.AddElement("finalSizeH", product.UploadDimension.Height.ToString(_culture), jobPartElm);
                }

                if (item.OptionsText != null)
                {
                    // Line breaks are removed, then " | " is put after each closing list tag, then
                    // every tag becomes a space. So "<li>A</li><li>B</li>" becomes " A  |  B  | ".
                    xml.AddElement("specialInstruct1", _htmlRegex.Replace(item.OptionsText.Replace("\n","").Replace("\r","").Replace("</li>", "</li> | ")," "), jobPartElm);
                }
                
                // Each production file link gets its own paceConnectURL element; an item without
                // Files gets none.
                if (item.Files != null)
                {
                    foreach (var file in item.Files.ProductionFiles)
                    {
                        xml.AddElement("paceConnectURL", file, jobPartElm);
                    }
                }

                // Each job part carries one shipment built from the item's ship-to address and the
                // product's packaging.
                var shipmentsElm = xml.AddElement("jobShipments", null, jobPartElm);
                var shipmentElm = xml.AddElement("jobShipment", null, shipmentsElm);
                xml.AddElement("shipmentType", item.ShippingType, shipmentElm);
                xml.AddElement("shipVia", item.ShippingMethod.Carrier, shipmentElm);
                xml.AddElement("name", item.ShipTo.Business, shipmentElm);
                xml.AddElement("address1", item.ShipTo.Address1, shipmentElm);
                xml.AddElement("address2", item.ShipTo.Address2, shipmentElm);
                xml.AddElement("address3", item.ShipTo.Address3, shipmentElm);
                xml.AddElement("city", item.ShipTo.City, shipmentElm);
                xml.AddElement("state", item.ShipTo.StateProvince, shipmentElm);
                xml.AddElement("zip", item.ShipTo.Postal, shipmentElm);
                // Title and names are joined with single spaces, so a missing title leaves a
                // leading space.
                xml.AddElement("contactNum", string.Format("{0} {1} {2}", item.ShipTo.Title, item.ShipTo.FirstName, item.ShipTo.LastName), shipmentElm);
                xml.AddElement("phone", item.ShipTo.Phone, shipmentElm);
                xml.AddElement("carton1Note", product.Packaging, shipmentElm);
            }

            // In the first pass the built document is serialized without indentation; the second
            // writer below adds it.
            var unindented = new StringBuilder();
            xml.Save(XmlWriter.Create(unindented));

            var xmlWriterSettings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = Encoding.UTF8
            };

            var sb = new StringBuilder();
            // The unindented text is read back through an XmlReader so that this writer writes
            // every node again with indentation.
            var writer = XmlWriter.Create(sb, xmlWriterSettings);
            using (var reader = new StringReader(unindented.ToString()))
            {
                writer.WriteNode(XmlReader.Create(reader), true);
            }

            // Closing flushes the writer so sb holds the whole text before it is saved.
            writer.Close();

            // The text declares utf-16 (it was written to a StringBuilder), so it is saved as UTF-16.
            File.WriteAllText(destinationPath, sb.ToString(), Encoding.Unicode);
        }

    }
}
