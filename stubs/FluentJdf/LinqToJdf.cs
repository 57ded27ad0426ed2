// Stand-in for the FluentJdf library: JDF ticket, element names and XElement helpers the control-file generators call.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using FluentJdf.LinqToJdf.Builder.Jdf;

namespace FluentJdf
{
    internal static class Names
    {
        internal static readonly XNamespace Jdf = "http://www.CIP4.org/JDFSchema_1_1";

        /// <summary>Names without a namespace are put in the JDF namespace.</summary>
        internal static XName Qualify(XName name) => name.Namespace == XNamespace.None ? Jdf + name.LocalName : name;
    }
}

namespace FluentJdf.LinqToJdf
{
    public enum JdfStatus { Waiting, Available }

    public class Ticket
    {
        private readonly XDocument _document;
        private int _lastId;

        private Ticket()
        {
            _document = new XDocument(new XElement(Names.Jdf + "JDF", new XAttribute("Type", "Product"),
                new XAttribute("ID", NewId("N")), new XAttribute("Status", "Waiting"), new XAttribute("Version", "1.3")));
        }

        public XElement Root => _document.Root;

        public static IJdfNodeBuilder CreateIntent() => new JdfNodeBuilder(new Ticket(), null);

        internal string NewId(string prefix) => prefix + (++_lastId).ToString("D4");

        /// <summary>Unprefixed element names in the XPath are read in the JDF namespace.</summary>
        public XElement JdfXPathSelectElement(string xpath)
        {
            var resolver = new XmlNamespaceManager(new NameTable());
            resolver.AddNamespace("jdf", Names.Jdf.NamespaceName);
            xpath = Regex.Replace(xpath, @"(^|/|\[|::)([A-Za-z_][\w.-]*)(?![\w.:(-])", "$1jdf:$2");
            return _document.XPathSelectElement(xpath, resolver);
        }

        public XElement SelectJDFDescendant(string localName, bool mustExist)
        {
            var element = Root.Descendants(Names.Jdf + localName).FirstOrDefault();
            if (element == null && mustExist)
                throw new InvalidOperationException(localName + " not found in the JDF ticket");
            return element;
        }

        public override string ToString() => _document.ToString();
    }

    public static class JdfDateTime
    {
        public static string ToJdfDateTimeString(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }

    public static class Element
    {
        public static readonly XName Address = Names.Jdf + "Address", ApprovalPerson = Names.Jdf + "ApprovalPerson",
            AuditPool = Names.Jdf + "AuditPool", ComChannel = Names.Jdf + "ComChannel", Comment = Names.Jdf + "Comment",
            Company = Names.Jdf + "Company", Contact = Names.Jdf + "Contact", ContactRef = Names.Jdf + "ContactRef",
            CustomerInfo = Names.Jdf + "CustomerInfo", DigitalPrintingParams = Names.Jdf + "DigitalPrintingParams",
            Employee = Names.Jdf + "Employee", ExternalImpositionTemplate = Names.Jdf + "ExternalImpositionTemplate",
            FileSpec = Names.Jdf + "FileSpec", GeneralID = Names.Jdf + "GeneralID", LayoutElement = Names.Jdf + "LayoutElement",
            LayoutElementRef = Names.Jdf + "LayoutElementRef", Location = Names.Jdf + "Location", MediaRef = Names.Jdf + "MediaRef",
            MISDetails = Names.Jdf + "MISDetails", NodeInfo = Names.Jdf + "NodeInfo", OrganizationalUnit = Names.Jdf + "OrganizationalUnit",
            PageCell = Names.Jdf + "PageCell", Person = Names.Jdf + "Person", RunList = Names.Jdf + "RunList";
    }

    public static class XElementExtensions
    {
        private static XElement Set(XElement element, XName name, string value)
        {
            element.SetAttributeValue(name, value);
            return element;
        }

        public static XElement SetJdfType(this XElement element, string type) => Set(element, "Type", type);

        /// <summary>One type sets Type alone; several make a Combined node listing them in Types.</summary>
        public static XElement SetTypeAndTypes(this XElement element, params string[] types) => types.Length == 1
            ? Set(Set(element, "Types", null), "Type", types[0])
            : Set(Set(element, "Type", "Combined"), "Types", string.Join(" ", types));

        public static XElement SetStatus(this XElement element, JdfStatus status) => Set(element, "Status", status.ToString());
        public static XElement SetVersion(this XElement element, string version) => Set(element, "Version", version);
        public static XElement SetDescriptiveName(this XElement element, string name) => Set(element, "DescriptiveName", name);
        public static XElement SetJobId(this XElement element, string id) => Set(element, "JobID", id);
        public static XElement SetJobPartId(this XElement element, string id) => Set(element, "JobPartID", id);
        public static XElement AddOrReplaceAttribute(this XElement element, XAttribute attribute) => Set(element, attribute.Name, attribute.Value);
        public static string GetAttributeValueOrEmpty(this XElement element, XName name) => (string)element.Attribute(name) ?? "";
    }
}
