using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ellalix.Cyrorel.Tools.AWI.ControlFiles;
using Ellalix.Cyrorel.Tools.AWI.Entities;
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
    }
}
