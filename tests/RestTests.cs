/*
 * Calls the REST client against the test server and checks default addresses and deep copies of
 * order and product data. It also checks ItemFiles.HasFiles when some file lists are left unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellalix.Cyrorel.Tools.AWI.Communication.Rest;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Xunit;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    public class RestTests
    {
        [Fact]
        public void UserWithNoDefaultAddressHasNone()
        {
            Server.Login();
            var jane = Guid.Parse("c0000000-0000-4000-8000-000000000001");
            var tom = Guid.Parse("c0000000-0000-4000-8000-000000000004"); // no addresses on file
            Assert.Equal("Springfield", CyrorelRestAPI.GetDefaultAddressShipping(jane, "shop.northwind.example").City);
            // Both lookups must return null, not throw, for a user without addresses.
            Assert.Null(CyrorelRestAPI.GetDefaultAddressShipping(tom, "shop.northwind.example"));
            Assert.Null(CyrorelRestAPI.GetDefaultAddressBilling(tom, "shop.northwind.example"));
        }

        [Fact]
        public void OrderWithApprovalsAndProductWithDimensionsCopyWhole()
        {
            Server.Login();
            var order = CyrorelRestAPI.GetOrderData(DateTime.UtcNow, 0, 10, 1001).Items.Single();
            // An approval is added by hand so the order has a nested list for Clone to carry over.
            order.OrderItems[0].Approvals = new List<Approval> { new Approval { ApprovalId = Guid.NewGuid(), Requested = DateTime.UtcNow, Decision = ApprovalDecision.A } };
            var product = CyrorelRestAPI.GetProduct(order.SiteDomain, order.OrderItems[0].ProductId);
            Assert.NotNull(product.UploadDimension);

            // The copy holding the same approval id shows the nested list came through Clone.
            Assert.Equal(order.OrderItems[0].Approvals[0].ApprovalId, order.Clone().OrderItems[0].Approvals[0].ApprovalId);
            Assert.Equal("BC-350", product.Clone().PrintersPartNum);
        }

        [Fact]
        public void HasFilesAnswersWithListsMissing()
        {
            Assert.True(new ItemFiles { Uploads = new[] { "card.pdf" } }.HasFiles);
            // Only Assets is set, and it is empty. The other lists stay null, and HasFiles must
            // return false without throwing.
            Assert.False(new ItemFiles { Assets = new string[0] }.HasFiles);
        }
    }
}
