using System;
using FluentJdf.LinqToJdf.Builder.Jdf;
using System.Xml.Linq;
using FluentJdf.LinqToJdf;


namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public static class JDFExtenstions
    {
        public static void AddComment(this IJdfNodeBuilder jdf, string name, string value)
        {
            // Each comment gets a fresh ID from a GUID in "N" format (32 hex digits, no dashes),
            // so repeated calls never collide on ID.
            jdf.RootJdfNode
                .AddNode(FluentJdf.LinqToJdf.Element.Comment)
                .With()
                .Attribute("ID", "CM_" + Guid.NewGuid().ToString("N"))
                .Attribute("Name", name).Element.Value = value;
        }


        public static void AddGeneralID(this ResourceNodeBuilder nodeBuilder,string name, string value)
        {
            nodeBuilder.With().AddNode(FluentJdf.LinqToJdf.Element.GeneralID)
                                .With().Attribute("IDUsage", name)
                                       .Attribute("IDValue", value);
                                      

        }

        public static XElement AddNamespace(this XElement element, string key, string nameSpace)
        {
            // Replacing rather than adding keeps a repeated prefix from producing a duplicate
            // xmlns attribute.
            element.AddOrReplaceAttribute(new XAttribute(XNamespace.Xmlns + key, nameSpace));
            // Returns the element so calls can be chained.
            return element;
        }
    }



}
