/*
 * Tests the control-file generators the factory returns, judging each by the file or server
 * message it leaves behind. Most single-generator tests build a sample order, drive one generator
 * through the steps of one item, then load the output as XML and assert file names, quantities,
 * options and links. The theory instead stores a rule with a control file and runs the whole
 * ProcessItems pipeline against the test server. It then searches, with Has, the rule's control
 * folder and the files the server newly received. Tests that talk to the server log in first; the
 * rest only need a scratch folder.
 */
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
        /// <summary>
        /// The JDF namespace the tickets are written in; element lookups in the JDF tests need it,
        /// since a bare local name would not match.
        /// </summary>
        static readonly XNamespace Jdf = "http://www.CIP4.org/JDFSchema_1_1";

        /// <summary>
        /// Creates the generator through the factory and feeds it one production file, the way
        /// ProcessItems does for a rule with a control file.
        /// </summary>
        static IControlFileGenerator Run(ControlFileType type, DTO.OrderInfo order, string folder)
        {
            var item = order.OrderItems[0];
            // The factory takes the type as a number, hence the cast; each call also passes a
            // fresh execution Guid.
            var generator = ControlFileGeneratorFactory.GetControlFile((long)type, order, item, Sample.Product(item), folder,
                new CultureInfo("en-US"), Guid.NewGuid(), new DTO.ControlFileParameters(), null, null);
            // The URL, local path and public URL of one generated file: the hot-file test expects
            // the local path in its output, while the JDF tickets carry the URL.
            generator.ProcessGeneratedFile("http://server/files/proof.pdf", new[] { Path.Combine(folder, "proof.pdf") }, new[] { "http://server/files/proof.pdf" });
            // The calls follow one item's course (its files, then the item, then the end of the
            // execution), after which ControlFilePath is expected to point at a written file.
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

            // The expected name joins order 41017, item sequence 2 and the item name, with the
            // .JDF extension.
            Assert.Equal(Path.Combine(folder, "41017-2-Banner 24x36.JDF"), generator.ControlFilePath);
            var jdf = XDocument.Load(generator.ControlFilePath).Root;
            Assert.Equal(Jdf + "JDF", jdf.Name);
            // DescriptiveName is the item name with its space turned into a dash: Banner 24x36
            // gives Banner-24x36.
            Assert.Equal("Banner-24x36", (string)jdf.Attribute("DescriptiveName"));
            // 7 is the quantity the sample order gives its item; the hot-file test expects the
            // same number as NumCopiesJob.
            Assert.Equal("7", (string)jdf.Descendants(Jdf + "ComponentLink").Single().Attribute("Amount"));
            // The job-priority pricing option of 80 is expected on one of the NodeInfo elements.
            Assert.Contains(jdf.Descendants(Jdf + "NodeInfo"), n => (string)n.Attribute("JobPriority") == "80");
            // Exactly one FileSpec is expected to carry a URL; FileSpecs without one are allowed.
            var spec = jdf.Descendants(Jdf + "FileSpec").Single(f => f.Attribute("URL") != null);
            Assert.Equal("http://server/files/proof.pdf", (string)spec.Attribute("URL"));
            Assert.Contains(jdf.Descendants(Jdf + "CustomerInfo"), c => (string)c.Attribute("CustomerOrderID") == "41017");
            // every link points at a resource of the pool
            var ids = jdf.Element(Jdf + "ResourcePool").Elements().Select(r => (string)r.Attribute("ID")).ToList();
            // A link with no rRef gives null, which is not among the IDs, so it fails this check
            // as a dangling link would.
            Assert.All(jdf.Element(Jdf + "ResourceLinkPool").Elements(), l => Assert.Contains((string)l.Attribute("rRef"), ids));
        }

        [Fact]
        public void ErgosoftHotFileListsTheFilesWithTheItemScale()
        {
            var folder = Sample.Folder();
            // Scale and position come from the item's pricing options and are expected unchanged
            // in the Image element.
            var order = Sample.Order(new Opt("ergoSoft_ScaleValue", "150"), new Opt("ergoSoft_Position", "Center"));
            var generator = Run(ControlFileType.Ergosoft, order, folder);

            XNamespace ns = "http://tempuri.org/XMLSchema.xsd";
            // The hot file is named after the item ID plus .xml and is looked up in the folder
            // passed to the factory.
            var hot = XDocument.Load(Path.Combine(folder, order.OrderItems[0].ItemId + ".xml")).Root;
            Assert.Equal("7", (string)hot.Attribute("NumCopiesJob"));
            var image = hot.Element(ns + "Job").Element(ns + "Image");
            // FileName is the local path handed to ProcessGeneratedFile, not its URL.
            Assert.Equal(Path.Combine(folder, "proof.pdf"), (string)image.Attribute("FileName"));
            Assert.Equal("150", (string)image.Element(ns + "Scale").Attribute("Value"));
            Assert.Equal("Center", image.Element(ns + "Position").Value);
        }

        [Fact]
        public void HpJdfTicketKeepsAnItemNameWithPunctuationInItsFolder()
        {
            var folder = Sample.Folder();
            var order = Sample.Order();
            // The slash, parentheses and ampersand show how the file name and DescriptiveName
            // treat punctuation differently.
            order.OrderItems[0].ItemName = "Banner 24/36 (matt) & more";
            var generator = Run(ControlFileType.HPJDF, order, folder);

            // In the file name only the slash is dropped: 24/36 becomes 2436, while (matt) & more
            // stays as written.
            Assert.Equal(Path.Combine(folder, "41017-2-Banner 2436 (matt) & more.JDF"), generator.ControlFilePath);
            var jdf = XDocument.Load(generator.ControlFilePath).Root;
            // DescriptiveName also drops the parentheses and the ampersand and turns spaces into
            // dashes. So (matt) & more gives matt--more, the two dashes coming from the spaces on
            // either side of the removed ampersand.
            Assert.Equal("Banner-2436-matt--more", (string)jdf.Attribute("DescriptiveName"));
        }

        [Fact]
        public void HpJdfTicketWithoutShipToTakesTheOrderer()
        {
            var folder = Sample.Folder();
            var order = Sample.Order();
            // With no ship-to address, the contact is expected from the orderer: the sample's shop
            // domain as the only Company and its first name as the only Person.
            order.OrderShipTo = null;
            var generator = Run(ControlFileType.HPJDF, order, folder);

            var jdf = XDocument.Load(generator.ControlFilePath).Root;
            Assert.Equal("shop.test", (string)jdf.Descendants(Jdf + "Company").Single().Attribute("OrganizationName"));
            Assert.Equal("Ann", (string)jdf.Descendants(Jdf + "Person").Single().Attribute("FirstName"));
        }

        [Fact]
        public void MinoltaFluxTicketKeepsAnItemNameWithASlashInItsFolder()
        {
            var folder = Sample.Folder();
            var order = Sample.Order();
            // Bill-to and the item's ship-to are set from the order ship-to, and a shipping method
            // is given, before the generator runs.
            order.BillTo = order.OrderItems[0].ShipTo = order.OrderShipTo;
            order.OrderItems[0].ShippingMethod = new DTO.ShippingMethod { ServiceName = "UPS Ground" };
            order.OrderItems[0].ItemName = "Flyer 1/2";
            var generator = Run(ControlFileType.MinoltaFlux, order, folder);

            // Expected name: the type's prefix, then order, sequence and the item name with its
            // slash dropped, so Flyer 1/2 becomes Flyer 12.
            Assert.Equal(Path.Combine(folder, "MinoltaFlux_41017-2-Flyer 12.xml"), generator.ControlFilePath);
            Assert.True(File.Exists(generator.ControlFilePath));
        }

        [Fact]
        public void FujiJdfStopsOnAFileItCannotCopy()
        {
            Server.Login();
            var folder = Sample.Folder();
            var order = Sample.Order();
            order.OrderedBy.UserId = new Guid("c0000000-0000-4000-8000-000000000001");
            order.SiteDomain = "shop.northwind.example";
            order.BillTo = order.OrderItems[0].ShipTo = order.OrderShipTo;
            var generator = ControlFileGeneratorFactory.GetControlFile((long)ControlFileType.FujiJDF, order, order.OrderItems[0], Sample.Product(order.OrderItems[0]), folder,
                new CultureInfo("en-US"), Guid.NewGuid(), new DTO.ControlFileParameters(), null, null);
            // The same nonexistent path serves as both local and public file for all three entry
            // points.
            var missing = new[] { Path.Combine(folder, "missing.pdf") };

            // ThrowsAny accepts any IOException subtype, such as a file-not-found error, from each
            // of the three file kinds.
            Assert.ThrowsAny<IOException>(() => generator.ProcessGeneratedFile("missing.pdf", missing, missing));
            Assert.ThrowsAny<IOException>(() => generator.ProcessUploadedFile("missing.pdf", missing, missing));
            Assert.ThrowsAny<IOException>(() => generator.ProcessProductAsset("missing.pdf", missing, missing));
            // A failed copy must leave no control file behind.
            Assert.False(File.Exists(generator.ControlFilePath));
        }

        [Fact]
        public void ImpoStripAddsFilesToTheJobOfTheirItemAndReportsTheFile()
        {
            var folder = Sample.Folder();
            var order = Sample.Order();
            var execution = Guid.NewGuid();
            IControlFileGenerator generator = null;
            // Sequences 1, 2 and 2 give two items, the second with two files; every generator
            // shares one execution Guid.
            foreach (var (seq, file) in new[] { (1, "a.pdf"), (2, "b.pdf"), (2, "c.pdf") })
            {
                order.OrderItems[0].Seq = seq;
                generator = ControlFileGeneratorFactory.GetControlFile((long)ControlFileType.ImpoStrip, order, order.OrderItems[0], Sample.Product(order.OrderItems[0]), folder,
                    new CultureInfo("en-US"), execution, new DTO.ControlFileParameters(), null, null);
                // Bare file names are passed, and the control file is expected to list them as
                // given.
                generator.ProcessGeneratedFile(file, new[] { file }, new[] { file });
            }

            // ExecutionFinished on the shared execution is expected to report exactly one path,
            // the one the last generator holds, so the three generators wrote to a single control
            // file.
            Assert.Equal(new[] { generator.ControlFilePath }, generator.ExecutionFinished(execution));
            // PrintJobs are keyed by their CustomValue of order-sequence: 41017-1 holds a.pdf and
            // 41017-2 holds b.pdf then c.pdf, so a repeated sequence adds to its job in order
            // rather than starting another.
            var jobs = XDocument.Load(generator.ControlFilePath).Descendants("PrintJob")
                .ToDictionary(j => (string)j.Descendants("CustomValue").Single().Attribute("value"), j => j.Descendants("FullPathName").Select(f => f.Value).ToList());
            Assert.Equal(new[] { "a.pdf" }, jobs["41017-1"]);
            Assert.Equal(new[] { "b.pdf", "c.pdf" }, jobs["41017-2"]);
        }

        [Fact]
        public void OnyxTellsOfAMissingDeviceName()
        {
            var order = Sample.Order();
            var item = order.OrderItems[0];
            var product = Sample.Product(item);
            // Product attributes are removed, so no device name can be given.
            product.Attributes = null;
            // Built directly rather than through the factory, with a site and a server URL on port
            // 1 of the local machine.
            var generator = new OnyxControlFileGenerator(order, item, product, new DTO.Site { SiteName = "Test Site", SiteType = "CustomerStore" }, Sample.Folder(), "http://127.0.0.1:1");

            // Assert.Throws requires exactly System.Exception, not a subtype, and the message must
            // name the missing setting.
            var error = Assert.Throws<Exception>(() => generator.OrderItemProcessed(order, item, "Job", "Order"));
            Assert.Contains("OnyxDeviceName", error.Message);
        }

        /// <summary>
        /// Runs ProcessItems.Process on one server order with a stored rule of the type (1001: PDF
        /// upload, 500, and zipped flyer, 1000; 1701, Contoso's: banner, 3, with a proof preview and
        /// notes holding a comma). A check "Element@Attribute=value" or "Element=value" is sought in
        /// an XML file's root namespace, else as text, in the rule's control folder and in what the
        /// server received meanwhile.
        /// </summary>
        [Theory]
        [InlineData(ControlFileType.Metamation, 1001, "flyer.pdf,1000,,Flyers A5")]
        [InlineData(ControlFileType.Metamation, 1701, "banner.pdf,3,,Roll-up Banner,\"Trim, then fold\",")]
        [InlineData(ControlFileType.Metrix, 1001, "Product@RequiredQuantity=500", "Product@RequiredQuantity=1000")]
        [InlineData(ControlFileType.ImpoStrip, 1001, "CustomValue@value=1001-2", "Quantity=1000")]
        [InlineData(ControlFileType.ImpoStripBatched, 1001, "CustomValue@value=1001-1", "Quantity=500")]
        [InlineData(ControlFileType.CyrorelSoap, 1001, "ItemName=Spring sale flyer", "Quantity=1000")]
        [InlineData(ControlFileType.FujiJDF, 1001, "JDF@JobPartID=2", "FileSpec@URL=./Content/flyer.pdf")]
        [InlineData(ControlFileType.TucannaApproval, 1701, "JobName=Job 1701-1", "Proof@URL={url}/files/card.pdf")]
        [InlineData(ControlFileType.CanonPrismaDirectJDF, 1001, "ComponentLink@Amount=500", "FileSpec@URL={url}/files/card.pdf")]
        [InlineData(ControlFileType.PhoenixImposition, 1001, "1001-1,Business Cards,500,")]
        [InlineData(ControlFileType.PhoenixImposition, 1701, "banner.pdf,\"Trim, then fold\"")]
        [InlineData(ControlFileType.MinoltaFlux, 1001, "Quantity=1000", "Name=UPS Ground")]
        [InlineData(ControlFileType.EFIFiery, 1701, "ComponentLink@Amount=3", "Address@Street=200 Clarendon Street")]
        [InlineData(ControlFileType.CanonPrismaSync, 1001, "Response@ReturnCode=0", "ComponentLink@Amount=1000")]
        [InlineData(ControlFileType.EFIFieryJMF, 1001, "Response@ReturnCode=0", "ComponentLink@Amount=500")]
        [InlineData(ControlFileType.OnyxXML, 1701, "copies=3", "custom_job_name=1701-1")]
        public void ProcessWritesTheItemWithTheRuleControlFile(ControlFileType type, int order, params string[] checks)
        {
            Server.Login();
            // The CSV checks expect the notes, which hold a comma, to be wrapped in double quotes,
            // as in "Trim, then fold".
            if (order == 1701)
            {
                Server.AddOrder(1701, @"{""OrderNumber"": 1701, ""SiteID"": ""51000000-0000-4000-8000-000000000002"", ""UserId"": ""c0000000-0000-4000-8000-000000000002"",
                  ""OrderItems"": [{""Seq"": 1, ""ProductId"": ""9d000000-0000-4000-8000-000000000003"", ""ItemName"": ""Expo banner"", ""Quantity"": 3, ""Notes"": ""Trim, then fold"",
                  ""IsApproved"": true, ""Files"": {""Uploads"": [""banner.pdf""], ""ProductionPreviews"": [""card.pdf""]}}]}");
            }
            var folder = Sample.Folder();
            // Set one second back, so a server file stamped at the same moment as the start still
            // passes the >= filter below, while files from earlier tests are left out.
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

            // CreateDirectory creates the folder when it is absent and returns it, so GetFiles
            // doesn't throw before the server has received anything.
            var received = Directory.CreateDirectory(Path.Combine(Server.Data, "received")).GetFiles("*", SearchOption.AllDirectories);
            var files = Directory.GetFiles(Path.Combine(folder, "control"), "*", SearchOption.AllDirectories)
                .Concat(received.Where(f => f.LastWriteTimeUtc >= start).Select(f => f.FullName)).ToList();
            // {url} in a check is replaced by the server address, which the inline data cannot
            // hold in advance.
            foreach (var check in checks.Select(c => c.Replace("{url}", Server.Url)))
                Assert.True(files.Any(f => Has(f, check)), check);
        }

        /// <summary>
        /// Loads the file as XML. For Element@Attribute=value it compares that attribute on every
        /// element of that local name in the root's namespace, the root included; for Element=value
        /// it compares the element's whole text. Example: Product@RequiredQuantity=500 splits at
        /// the first = into Product@RequiredQuantity and 500, then at @ into Product and
        /// RequiredQuantity.
        /// </summary>
        static bool Has(string file, string check)
        {
            try
            {
                var root = XDocument.Load(file).Root;
                // Splitting at the first = only keeps any later = inside the value.
                var parts = check.Split(new[] { '=' }, 2);
                var name = parts[0].Split('@');
                // The name takes the root's namespace, so one check fits files in any single
                // namespace but misses elements in another one.
                return root.DescendantsAndSelf(root.Name.Namespace + name[0])
                    .Any(e => (name.Length > 1 ? (string)e.Attribute(name[1]) : e.Value) == parts[1]);
            }
            catch (XmlException)
            {
                // A file that isn't XML, such as a CSV, makes Load throw before the split, so
                // checks without an = reach only this plain-text search.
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
            // Only uploaded files are downloaded, and no ControlFileOptions are set.
            SQLiteUtils.GetInstance().Insert(new Rule
            {
                SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID, Name = "Control", Type = RuleType.CatchAll,
                DestinationPath = Path.Combine(folder, "files"), AllowedExtensions = "", GenerateControlFile = true,
                ControlFileType = ControlFileType.CanonPrismaDirectJDF, ControlFilePath = Path.Combine(folder, "control"),
                AttributesArray = new[] { RuleAttribute.DownloadUploadedFiles }
            });

            new ProcessItems().Process(1702);

            // Exactly one .JDF ticket is expected in the control folder.
            var ticket = XDocument.Load(Directory.GetFiles(Path.Combine(folder, "control"), "*.JDF").Single()).Root;
            // The locator is expected on a ComChannel, taken from the item's jdf_approval_locator
            // attribute.
            Assert.Contains(ticket.Descendants(Jdf + "ComChannel"), c => (string)c.Attribute("Locator") == "proofs@mail.example");
        }
    }
}
