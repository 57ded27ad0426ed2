// Stand-in for the FluentJdf library: the fluent JDF node and resource builders the control-file generators call.
using System.Xml.Linq;
using FluentJdf.LinqToJdf.Builder.Jdf;
using FluentJdf.LinqToJdf.Builder.Resource;

namespace FluentJdf.LinqToJdf.Builder
{
    public class AttributeBuilder
    {
        private readonly XElement _link;

        internal AttributeBuilder(XElement element, XElement link)
        {
            Element = element;
            _link = link;
        }

        public XElement Element { get; }

        /// <summary>Sets or replaces the attribute; a null value removes it.</summary>
        public AttributeBuilder Attribute(XName name, string value)
        {
            Element.SetAttributeValue(name, value);
            return this;
        }

        /// <summary>Renames a resource and the rRef of its link.</summary>
        public AttributeBuilder Id(string id)
        {
            Element.SetAttributeValue("ID", id);
            _link?.SetAttributeValue("rRef", id);
            return this;
        }

        public GenericJdfBuilder AddNode(XName name) => new GenericJdfBuilder(Element).AddNode(name);

        public GenericJdfBuilder AddNode(XElement element)
        {
            Element.Add(element);
            return new GenericJdfBuilder(element);
        }
    }
}

namespace FluentJdf.LinqToJdf.Builder.Jdf
{
    public class GenericJdfBuilder
    {
        private readonly XElement _link;

        internal GenericJdfBuilder(XElement element, XElement link = null)
        {
            Element = element;
            _link = link;
        }

        public XElement Element { get; }

        public AttributeBuilder With() => new AttributeBuilder(Element, _link);

        public GenericJdfBuilder AddNode(XName name)
        {
            var child = new XElement(Names.Qualify(name));
            Element.Add(child);
            return new GenericJdfBuilder(child);
        }
    }

    public class ResourceNodeBuilder : GenericJdfBuilder
    {
        internal ResourceNodeBuilder(XElement resource, XElement link) : base(resource, link) { }
    }

    public interface IJdfNodeBuilder
    {
        Ticket Ticket { get; }
        JdfNodeBuilder RootJdfNode { get; }
        XElement Element { get; }
        GenericJdfBuilder AddNode(XName name);
        ResourceLinkBuilder WithInput();
        ResourceLinkBuilder WithOutput();
        JdfNodeBuilder AddProcessGroup();
    }

    public class JdfNodeBuilder : GenericJdfBuilder, IJdfNodeBuilder
    {
        internal JdfNodeBuilder(Ticket ticket, XElement element) : base(element ?? ticket.Root)
        {
            Ticket = ticket;
        }

        public Ticket Ticket { get; }

        public JdfNodeBuilder RootJdfNode => new JdfNodeBuilder(Ticket, null);

        public ResourceLinkBuilder WithInput() => new ResourceLinkBuilder(this, "Input");

        public ResourceLinkBuilder WithOutput() => new ResourceLinkBuilder(this, "Output");

        public JdfNodeBuilder AddProcessGroup()
        {
            var node = AddNode("JDF").With().Attribute("ID", Ticket.NewId("N")).Attribute("Type", "ProcessGroup").Attribute("Status", "Waiting").Element;
            return new JdfNodeBuilder(Ticket, node);
        }
    }
}

namespace FluentJdf.LinqToJdf.Builder.Resource
{
    /// <summary>
    /// Adds a resource with a unique ID to the node's ResourcePool and a link to it, with rRef and
    /// Usage, to its ResourceLinkPool.
    /// </summary>
    public class ResourceLinkBuilder
    {
        private readonly JdfNodeBuilder _node;
        private readonly string _usage;

        internal ResourceLinkBuilder(JdfNodeBuilder node, string usage)
        {
            _node = node;
            _usage = usage;
        }

        public ResourceNodeBuilder ApprovalParams() => Add("ApprovalParams");
        public ResourceNodeBuilder ColorantControl() => Add("ColorantControl");
        public ResourceNodeBuilder Component() => Add("Component");
        public ResourceNodeBuilder Contact() => Add("Contact");
        public ResourceNodeBuilder CustomerInfo() => Add("CustomerInfo");
        public ResourceNodeBuilder DigitalPrintingParams() => Add("DigitalPrintingParams");
        public ResourceNodeBuilder FoldingParams() => Add("FoldingParams");
        public ResourceNodeBuilder LayoutElement() => Add("LayoutElement");
        public ResourceNodeBuilder LayoutPreparationParams() => Add("LayoutPreparationParams");
        public ResourceNodeBuilder Media() => Add("Media");
        public ResourceNodeBuilder NodeInfo() => Add("NodeInfo");
        public ResourceNodeBuilder RunList(string id = null) => Add("RunList", id);

        private ResourceNodeBuilder Add(string name, string id = null)
        {
            id = id ?? _node.Ticket.NewId("R");
            var resource = new XElement(Names.Jdf + name, new XAttribute("ID", id),
                new XAttribute("Class", name == "Component" ? "Quantity" : name == "Media" ? "Consumable" : "Parameter"),
                new XAttribute("Status", _usage == "Input" ? "Available" : "Unavailable"));
            var link = new XElement(Names.Jdf + (name + "Link"), new XAttribute("rRef", id), new XAttribute("Usage", _usage));
            Pool("ResourcePool").Add(resource);
            Pool("ResourceLinkPool").Add(link);
            return new ResourceNodeBuilder(resource, link);
        }

        private XElement Pool(string name)
        {
            var pool = _node.Element.Element(Names.Jdf + name);
            if (pool == null)
                _node.Element.Add(pool = new XElement(Names.Jdf + name));
            return pool;
        }
    }
}
