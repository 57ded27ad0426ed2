/*
 * Sets no XmlElement orders, so XmlSerializer writes its seven members in declaration order.
 * Adding an Order to one member would require one on all of them.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;

    [Serializable]
    public class CyrorelUserProfileAttributes
    {
        public string AttributeName { get; set; }

        public string AttributeValue { get; set; }

        public bool IsRequired { get; set; }

        public bool IsDisplay { get; set; }

        public bool IsActive { get; set; }

        public string Prompt { get; set; }

        public int FieldSeq { get; set; }
    }
}
