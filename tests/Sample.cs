/*
 * Builds in-memory test data: a temporary output folder, an order with one approved item whose
 * attributes come from the caller, and product data for that item. Nothing here calls the server
 * or the database, and only Order writes to ApplicationContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Opt = Ellalix.Cyrorel.Tools.AWI.DTO.PricingParameters.PricingParameterOption<string, string>;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    /// <summary>
    /// Order, item and product built in the tests, with a fresh folder for their output.
    /// </summary>
    internal static class Sample
    {
        public static string Folder()
        {
            // The GUID in the name makes each folder new, and this class never removes them.
            var path = Path.Combine(Path.GetTempPath(), "awi-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static OrderInfo Order(params Opt[] attributes)
        {
            // An existing brand is kept, so only a missing one is filled with the test brand.
            ApplicationContext.BrandInfo = ApplicationContext.BrandInfo ?? new Brand { BrandName = "Test Brand" };
            var orderId = Guid.NewGuid();
            // The item reuses the order's id and gets empty file arrays rather than null ones.
            var item = new OrderInfoItem
            {
                OrderID = orderId, ItemId = Guid.NewGuid(), ProductId = Guid.NewGuid(), Seq = 2,
                ItemName = "Banner 24x36", ProductName = "Vinyl Banner", Quantity = 7, TotalItems = 7,
                IsApproved = true, CultureCode = "en-US",
                PricingParameters = new PricingParameters { Attributes = new List<Opt>(attributes), Options = new List<Opt>() },
                Files = new ItemFiles { ProductionFiles = new string[0], Uploads = new string[0], Assets = new string[0] }
            };
            return new OrderInfo
            {
                OrderID = orderId, OrderNumber = 41017, SiteID = Guid.NewGuid(), SiteName = "Test Site",
                SiteDomain = "shop.test", PONumber = "PO-77", OrderDate = DateTime.UtcNow,
                OrderedBy = new UserInfo { UserId = Guid.NewGuid(), Login = "buyer", Email = "buyer@shop.test", FirstName = "Ann", LastName = "Lee", Phone = "555-0100" },
                OrderShipTo = new Address { FirstName = "Ann", LastName = "Lee", Address1 = "1 Main St", City = "Chicago" },
                OrderItems = new[] { item }
            };
        }

        public static ProductData Product(OrderInfoItem item, params ProductAttributeItem[] attributes)
        {
            // The product reuses the item's product id and name, so it pairs with that item.
            return new ProductData { ProductId = item.ProductId, ProductName = item.ProductName, PrintersPartNum = "PP-1", Attributes = new List<ProductAttributeItem>(attributes) };
        }
    }
}
