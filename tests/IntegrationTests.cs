/*
 * Checks that processing an order writes a stored integration's order file in the expected XML
 * shape. Run creates the integration and places an order through QueueTests.Order. It then
 * processes that order number and loads the named file from the integration's folder, and the two
 * facts check fields of that XML. The integration is deleted even when processing throws, so later
 * tests never find it.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    public class IntegrationTests
    {
        // Stores the integration as the Integrations form does, processes a new order and loads the named file.
        static XElement Run(IntegrationFileType type, int number, string file)
        {
            Server.Login();
            var db = SQLiteUtils.GetInstance();
            // Each run gets its own new folder. The pattern names the file after the order number,
            // which the ePace test reads back as 6201.xml.
            var integration = new Integration { Type = type, DestinationPath = Sample.Folder(), FilenamePattern = "{order}.xml", SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID };
            db.Insert(integration);
            // The order has two approved items with quantities 40 and 60, and both carry the
            // attribute value integration.
            QueueTests.Order(number, "integration", 40, 60);
            try
            {
                new ProcessItems().Process(number);
            }
            finally
            {
                db.Delete(integration);
            }
            // This check runs after the delete, so it relies on the processed-order rows staying
            // in the table once their integration is gone.
            Assert.Contains(db.Table<ProcessedOrderForIntegration>().ToList(), p => p.IntegrationID == integration.Id);
            return XDocument.Load(Path.Combine(integration.DestinationPath, file)).Root;
        }

        [Fact]
        public void EpaceEstimateListsTheOrderItems()
        {
            var xml = Run(IntegrationFileType.ePace, 6201, "6201.xml");
            Assert.Equal("Northwind Shop", xml.Element("customer").Value);
            var parts = xml.Element("jobParts").Elements("jobPart").ToList();
            Assert.Equal(new[] { "40", "60" }, parts.Select(p => p.Element("qtyOrdered").Value));
            Assert.Equal("Business Cards - Item 2", parts[1].Element("description").Value);
            Assert.Equal("12.50", parts[0].Element("billedAmt").Value);
            Assert.All(parts, p => Assert.NotNull(p.Element("itemTemplate")));
            Assert.NotNull(xml.Element("itemTemplate"));
        }

        [Fact]
        public void PrintmaticsOrderFileIsWrittenPerItem()
        {
            // The Printmatics file is named per item. Item 2 of order 6202 is read from 6202-2.xml
            // and carries that item's quantity of 60.
            var xml = Run(IntegrationFileType.Printmatics, 6202, "6202-2.xml");
            var order = xml.Element("Orders").Element("Order");
            Assert.Equal("6202-2", order.Element("OrderID").Value);
            Assert.Equal("jdoe@mail.example", order.Element("OrderHeader").Element("Customer").Element("AccountName").Value);
            var item = order.Element("OrderItems").Element("OrderItemInfo");
            Assert.Equal("BC01", item.Element("ItemCode").Value);
            Assert.Equal("60", item.Element("Qty").Value);
            Assert.Equal("Invoice", order.Element("OrderHeader").Element("Payment").Element("PaymentType").Value);
        }
    }
}
