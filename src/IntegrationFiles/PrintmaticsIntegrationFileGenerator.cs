/*
 * Writes one XML lab order file for each order item, in sequence order, beside the destination
 * path. Each file repeats the order header (date, total, notes, customer, billing, payment) but
 * takes its shipping address from that item. It has one item entry, whose code and service type
 * come from the product's attributes. Each document is rewritten into a UTF-8 stream with tab
 * indents and CRLF line breaks, then decoded and saved.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Ellalix.Cyrorel.Tools.AWI.Communication.Rest;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;

namespace Ellalix.Cyrorel.Tools.AWI.IntegrationFiles
{
    public class PrintmaticsIntegrationFileGenerator : IIntegrationFileGenerator
    {
        /// <summary>
        /// A fixed culture writes the total and prices with a period as the decimal separator on
        /// any machine.
        /// </summary>
        private static CultureInfo _culture = CultureInfo.GetCultureInfo("en-US");

        public IntegrationFileType Type
        {
            get
            {
                return IntegrationFileType.Printmatics;
            }
        }

        public void GenerateFileForOrder(OrderInfo order, Site siteinfo, ProductData product, string destinationPath)
        {
            // Every item's file uses these settings: tab indents, CRLF line breaks, and line
            // breaks inside text turned into CRLF.
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                IndentChars = "\t",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace
            };
            // Items are written in ascending Seq; an order with no items writes no file.
            foreach (var item in order.OrderItems.OrderBy(x => x.Seq))
            {
                // A fresh document for each item, so each file holds one order with one item.
                var xml = new XmlDocument();
                var rootElm = xml.AddElement("XML", null, xml);
                rootElm.Attributes.Append(CreateAttribute(xml, "ID", "Lab Order"));
                xml.AddElement("Creator", "Cyrorel AWI", rootElm);
                xml.AddElement("Version", "1.0.0", rootElm);
                var ordersElm = xml.AddElement("Orders", null, rootElm);

                var orderElm = xml.AddElement("Order", null, ordersElm);

                // Joins the order number and the item sequence, so order 1042, item 2 gives
                // "1042-2".
                xml.AddElement("OrderID", order.OrderNumber.ToString() + "-" + item.Seq.ToString(), orderElm);

                var headerElm = xml.AddElement("OrderHeader", null, orderElm);
                
                xml.AddElement("OrderDate", order.OrderDate.ToString("yyyy-MM-dd"), headerElm);
                xml.AddElement("OrderTotal", order.Total.ToString(_culture), headerElm);
                var note = order.Notes;
                if (!string.IsNullOrEmpty(note))
                {
                    // Notes longer than 256 characters are cut to their first 256; null or empty
                    // notes leave out the element.
                    if (note.Length > 256)
                    {
                        note = note.Substring(0, 256);
                    }
                    xml.AddElement("OrderNotes", note, headerElm);
                }
                // The reference is the item's own ID, not the order's.
                xml.AddElement("OrderReference", item.ItemId.ToString(), headerElm);
                if (!string.IsNullOrEmpty(order.PromoCode))
                {
                    xml.AddElement("OrderPromoCode", order.PromoCode, headerElm);
                }

                var customerElm = xml.AddElement("Customer", null, headerElm);
                xml.AddElement("CustomerID",  order.OrderedBy.UserId.ToString(), customerElm);
                // Login is preferred as the account name; a null or empty login falls back to the
                // email.
                xml.AddElement("AccountName", string.IsNullOrEmpty(order.OrderedBy.Login) ? order.OrderedBy.Email : order.OrderedBy.Login, customerElm);
                xml.AddElement("Phone1", order.OrderedBy.Phone, customerElm);
                xml.AddElement("Email", order.OrderedBy.Email, customerElm);

                var billingElm = xml.AddElement("Billing", null, headerElm);
                xml.AddElement("Address1", order.BillTo.Address1, billingElm);
                xml.AddElement("Address2", order.BillTo.Address2, billingElm);
                xml.AddElement("City", order.BillTo.City, billingElm);
                xml.AddElement("State", order.BillTo.StateProvince, billingElm);
                xml.AddElement("PostalCode", order.BillTo.Postal, billingElm);
                xml.AddElement("Country", order.BillTo.Country, billingElm);

                var paymentElm = xml.AddElement("Payment", null, headerElm);
                xml.AddElement("PaymentType", order.PaymentMethodName, paymentElm);

                // Billing comes from the order but shipping from the item, so items sent to
                // different addresses get different shipping blocks.
                var shippingElm = xml.AddElement("Shipping", null, headerElm);
                xml.AddElement("Address1", item.ShipTo.Address1, shippingElm);
                xml.AddElement("Address2", item.ShipTo.Address2, shippingElm);
                xml.AddElement("City", item.ShipTo.City, shippingElm);
                xml.AddElement("State", item.ShipTo.StateProvince, shippingElm);
                xml.AddElement("PostalCode", item.ShipTo.Postal, shippingElm);
                xml.AddElement("Country", item.ShipTo.Country, shippingElm);
                xml.AddElement("Phone1", item.ShipTo.Phone, shippingElm);
                xml.AddElement("ShippingMethod", item.ShippingMethod.Carrier, shippingElm);

                var orderItemsElm = xml.AddElement("OrderItems", null, orderElm);

                var orderItemInfElm = xml.AddElement("OrderItemInfo", null, orderItemsElm);
                xml.AddElement("OISequence", item.Seq.ToString(), orderItemInfElm);
                // The item code is the value of the first attribute named LabWorks_ItemCode,
                // matched without regard to case. If there is none or it is empty, the product's
                // MisId is used.
                var itemCode = product.Attributes.Where(x => x.AttributeName.Equals("LabWorks_ItemCode", StringComparison.CurrentCultureIgnoreCase)).Select(x => x.AttributeValue).FirstOrDefault();
                if (string.IsNullOrEmpty(itemCode))
                {
                    itemCode = product.MisId;
                }
                xml.AddElement("ItemCode", itemCode, orderItemInfElm);
                // ServiceType is written only when a matching attribute has a non-empty value.
                var serviceType = product.Attributes.Where(x => x.AttributeName.Equals("LabWorks_ServiceType", StringComparison.CurrentCultureIgnoreCase)).Select(x => x.AttributeValue).FirstOrDefault();
                if (!string.IsNullOrEmpty(serviceType))
                {
                    xml.AddElement("ServiceType", serviceType, orderItemInfElm);
                }
                xml.AddElement("Description", product.ProductName, orderItemInfElm);
                xml.AddElement("ItemPrice", item.Price.Value.ToString(_culture), orderItemInfElm);
                xml.AddElement("Qty", item.Quantity.ToString(), orderItemInfElm);
                // Each is total items divided by quantity, so 12 total items at quantity 3 gives
                // 4.
                xml.AddElement("Each", (item.TotalItems / item.Quantity).ToString(), orderItemInfElm);

                var xmlBytes = new byte[]{};
                using (var memoryStream = new MemoryStream())
                {
                    using (StreamWriter sw = new StreamWriter(memoryStream, Encoding.UTF8))
                    {
                        // InnerXml is read back through an XmlReader so this writer writes every
                        // node again with the indent and line-break settings.
                        var xmlWriter = XmlWriter.Create(sw, settings);
                        using (var reader = new StringReader(xml.InnerXml))
                        {
                            xmlWriter.WriteNode(XmlReader.Create(reader), true);
                        }

                        xmlWriter.Close();
                        // Closing the XmlWriter flushes its output into the StreamWriter and the
                        // stream. The stream is then rewound to position 0 and copied whole into
                        // the buffer.
                        xmlBytes = new byte[memoryStream.Length];
                        memoryStream.Position = 0;
                        memoryStream.Read(xmlBytes, 0, xmlBytes.Length);
                    }
                }
                // The UTF-8 bytes are decoded back to a string for File.WriteAllText.
                using (var writer = new StringWriter())
                {
                    writer.Write(Encoding.UTF8.GetString(xmlBytes));
                    // A destination of out/1042.xml and item sequence 2 gives out/1042-2.xml; an
                    // existing file of that name is overwritten.
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(destinationPath), 
                                     Path.GetFileNameWithoutExtension(destinationPath) + "-" + item.Seq.ToString() + Path.GetExtension(destinationPath)),
                                     writer.ToString());
                }
            }
        }

        /// <summary>
        /// Creates the attribute from the same document it will be appended to, as XmlDocument
        /// requires.
        /// </summary>
        private static XmlAttribute CreateAttribute(XmlDocument xml, string name, string value)
        {
            var attrib = xml.CreateAttribute(name);
            attrib.Value = value;
            return attrib;
        }
    }
}
