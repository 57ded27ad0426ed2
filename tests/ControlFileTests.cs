using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Ellalix.Cyrorel.Tools.AWI.ControlFiles;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Xunit;
using Opt = Ellalix.Cyrorel.Tools.AWI.DTO.PricingParameters.PricingParameterOption<string, string>;

namespace Ellalix.Cyrorel.Tools.AWI.Tests
{
    public class ControlFileTests
    {
        static readonly XNamespace Jdf = "http://www.CIP4.org/JDFSchema_1_1";

        /// <summary>
        /// Creates the generator through the factory and feeds it one production file, the way
        /// ProcessItems does for a rule with a control file.
        /// </summary>
        static IControlFileGenerator Run(ControlFileType type, DTO.OrderInfo order, string folder)
        {
            var item = order.OrderItems[0];
            var generator = ControlFileGeneratorFactory.GetControlFile((long)type, order, item, Sample.Product(item), folder,
                new CultureInfo("en-US"), Guid.NewGuid(), new DTO.ControlFileParameters(), null, null);
            generator.ProcessGeneratedFile("http://server/files/proof.pdf", new[] { Path.Combine(folder, "proof.pdf") }, new[] { "http://server/files/proof.pdf" });
            generator.OrderItemProcessed(order, item, "Job", "Order");
            generator.ExecutionFinished(Guid.NewGuid());
            return generator;
        }

        [Fact]
        public void HpJdfTicketCarriesTheItem()
        {
            var folder = Sample.Folder();
            var order = Sample.Order(new Opt("HP_JobPriority", "80"));
            var generator = Run(ControlFileType.HPJDF, order, folder);

            Assert.Equal(Path.Combine(folder, "41017-2-Banner 24x36.JDF"), generator.ControlFilePath);
            var jdf = XDocument.Load(generator.ControlFilePath).Root;
            Assert.Equal(Jdf + "JDF", jdf.Name);
            Assert.Equal("Banner-24x36", (string)jdf.Attribute("DescriptiveName"));
            Assert.Equal("7", (string)jdf.Descendants(Jdf + "ComponentLink").Single().Attribute("Amount"));
            Assert.Contains(jdf.Descendants(Jdf + "NodeInfo"), n => (string)n.Attribute("JobPriority") == "80");
            var spec = jdf.Descendants(Jdf + "FileSpec").Single(f => f.Attribute("URL") != null);
            Assert.Equal("http://server/files/proof.pdf", (string)spec.Attribute("URL"));
            Assert.Contains(jdf.Descendants(Jdf + "CustomerInfo"), c => (string)c.Attribute("CustomerOrderID") == "41017");
            // every link points at a resource of the pool
            var ids = jdf.Element(Jdf + "ResourcePool").Elements().Select(r => (string)r.Attribute("ID")).ToList();
            Assert.All(jdf.Element(Jdf + "ResourceLinkPool").Elements(), l => Assert.Contains((string)l.Attribute("rRef"), ids));
        }

        [Fact]
        public void ErgosoftHotFileListsTheFilesWithTheItemScale()
        {
            var folder = Sample.Folder();
            var order = Sample.Order(new Opt("ergoSoft_ScaleValue", "150"), new Opt("ergoSoft_Position", "Center"));
            var generator = Run(ControlFileType.Ergosoft, order, folder);

            XNamespace ns = "http://tempuri.org/XMLSchema.xsd";
            var hot = XDocument.Load(Path.Combine(folder, order.OrderItems[0].ItemId + ".xml")).Root;
            Assert.Equal("7", (string)hot.Attribute("NumCopiesJob"));
            var image = hot.Element(ns + "Job").Element(ns + "Image");
            Assert.Equal(Path.Combine(folder, "proof.pdf"), (string)image.Attribute("FileName"));
            Assert.Equal("150", (string)image.Element(ns + "Scale").Attribute("Value"));
            Assert.Equal("Center", image.Element(ns + "Position").Value);
        }

        /// <summary>
        /// Runs ProcessItems.Process on one server order with a stored rule of the type (1001: PDF
        /// upload, 500, and zipped flyer, 1000; 1701, Contoso's: banner, 3, with a proof preview). A check
        /// "Element@Attribute=value" or "Element=value" is sought in an XML file's root namespace,
        /// else as text, in the rule's control folder and in what the server received meanwhile.
        /// </summary>
        [Theory]
        [InlineData(ControlFileType.Metamation, 1001, "flyer.pdf,1000,,Flyers A5")]
        [InlineData(ControlFileType.Metrix, 1001, "Product@RequiredQuantity=500", "Product@RequiredQuantity=1000")]
        [InlineData(ControlFileType.ImpoStrip, 1001, "CustomValue@value=1001-2", "Quantity=1000")]
        [InlineData(ControlFileType.ImpoStripBatched, 1001, "CustomValue@value=1001-1", "Quantity=500")]
        [InlineData(ControlFileType.CyrorelSoap, 1001, "ItemName=Spring sale flyer", "Quantity=1000")]
        [InlineData(ControlFileType.FujiJDF, 1001, "JDF@JobPartID=2", "FileSpec@URL=./Content/flyer.pdf")]
        [InlineData(ControlFileType.TucannaApproval, 1701, "JobName=Job 1701-1", "Proof@URL={url}/files/card.pdf")]
        [InlineData(ControlFileType.CanonPrismaDirectJDF, 1001, "ComponentLink@Amount=500", "FileSpec@URL={url}/files/card.pdf")]
        [InlineData(ControlFileType.PhoenixImposition, 1001, "1001-1,Business Cards,500,")]
        [InlineData(ControlFileType.MinoltaFlux, 1001, "Quantity=1000", "Name=UPS Ground")]
        [InlineData(ControlFileType.EFIFiery, 1701, "ComponentLink@Amount=3", "Address@Street=200 Clarendon Street")]
        [InlineData(ControlFileType.CanonPrismaSync, 1001, "Response@ReturnCode=0", "ComponentLink@Amount=1000")]
        [InlineData(ControlFileType.EFIFieryJMF, 1001, "Response@ReturnCode=0", "ComponentLink@Amount=500")]
        [InlineData(ControlFileType.OnyxXML, 1701, "copies=3", "custom_job_name=1701-1")]
        public void ProcessWritesTheItemWithTheRuleControlFile(ControlFileType type, int order, params string[] checks)
        {
            Server.Login();
            if (order == 1701)
            {
                Server.AddOrder(1701, @"{""OrderNumber"": 1701, ""SiteID"": ""51000000-0000-4000-8000-000000000002"", ""UserId"": ""c0000000-0000-4000-8000-000000000002"",
                  ""OrderItems"": [{""Seq"": 1, ""ProductId"": ""9d000000-0000-4000-8000-000000000003"", ""ItemName"": ""Expo banner"", ""Quantity"": 3,
                  ""IsApproved"": true, ""Files"": {""Uploads"": [""banner.pdf""], ""ProductionPreviews"": [""card.pdf""]}}]}");
            }
            var folder = Sample.Folder();
            var start = DateTime.UtcNow.AddSeconds(-1);
            SQLiteUtils.GetInstance().Insert(new Rule
            {
                SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID, Name = "Control", Type = RuleType.CatchAll,
                DestinationPath = Path.Combine(folder, "files"), AllowedExtensions = "", GenerateControlFile = true, ControlFileType = type,
                ControlFilePath = Path.Combine(folder, "control"),
                ControlFileOptions = type == ControlFileType.TucannaApproval ? "Job {order}-{item}" : Server.Url + (type == ControlFileType.OnyxXML ? "" : "/jmf"),
                AttributesArray = new[] { RuleAttribute.DownloadUploadedFiles, RuleAttribute.DownloadGeneratedFiles, RuleAttribute.DownloadProductionProof }
            });

            new ProcessItems().Process(order);

            var received = Directory.CreateDirectory(Path.Combine(Server.Data, "received")).GetFiles("*", SearchOption.AllDirectories);
            var files = Directory.GetFiles(Path.Combine(folder, "control"), "*", SearchOption.AllDirectories)
                .Concat(received.Where(f => f.LastWriteTimeUtc >= start).Select(f => f.FullName)).ToList();
            foreach (var check in checks.Select(c => c.Replace("{url}", Server.Url)))
                Assert.True(files.Any(f => Has(f, check)), check);
        }

        static bool Has(string file, string check)
        {
            try
            {
                var root = XDocument.Load(file).Root;
                var parts = check.Split(new[] { '=' }, 2);
                var name = parts[0].Split('@');
                return root.DescendantsAndSelf(root.Name.Namespace + name[0])
                    .Any(e => (name.Length > 1 ? (string)e.Attribute(name[1]) : e.Value) == parts[1]);
            }
            catch (XmlException)
            {
                return File.ReadAllText(file).Contains(check);
            }
        }

        /// <summary>
        /// Approval attributes set on an item the server sends with no approval: the Prisma ticket
        /// is still written, with the jdf_approval_locator address.
        /// </summary>
        [Fact]
        public void PrismaDirectTicketOfAnItemWithoutApprovalTakesTheApprovalLocator()
        {
            Server.Login();
            Server.AddOrder(1702, @"{""OrderNumber"": 1702, ""SiteID"": ""51000000-0000-4000-8000-000000000001"", ""UserId"": ""c0000000-0000-4000-8000-000000000001"",
              ""OrderItems"": [{""Seq"": 1, ""ProductId"": ""9d000000-0000-4000-8000-000000000001"", ""ItemName"": ""Proof cards"", ""Quantity"": 250, ""IsApproved"": true,
              ""Attributes"": {""jdf_approval_contacttype"": ""Approver"", ""jdf_approval_channeltype"": ""Email"", ""jdf_approval_locator"": ""proofs@mail.example""},
              ""Files"": {""Uploads"": [""card.pdf""]}}]}");
            var folder = Sample.Folder();
            SQLiteUtils.GetInstance().Insert(new Rule
            {
                SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID, Name = "Control", Type = RuleType.CatchAll,
                DestinationPath = Path.Combine(folder, "files"), AllowedExtensions = "", GenerateControlFile = true,
                ControlFileType = ControlFileType.CanonPrismaDirectJDF, ControlFilePath = Path.Combine(folder, "control"),
                AttributesArray = new[] { RuleAttribute.DownloadUploadedFiles }
            });

            new ProcessItems().Process(1702);

            var ticket = XDocument.Load(Directory.GetFiles(Path.Combine(folder, "control"), "*.JDF").Single()).Root;
            Assert.Contains(ticket.Descendants(Jdf + "ComChannel"), c => (string)c.Attribute("Locator") == "proofs@mail.example");
        }
    }
}
