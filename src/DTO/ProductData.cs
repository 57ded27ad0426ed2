/*
 * Describes a product and keeps its upload dimensions both as raw XML text and as a parsed
 * UploadDimensionsInfo. The first read of UploadDimension parses UploadDimensions through the
 * XmlToType extension, and the result is then cached in a private field. UploadDimensionsInfo maps
 * its members to lowercase elements under an uploadDimensions root.
 */
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using System;
using System.Collections.Generic;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    [System.Xml.Serialization.XmlRoot("uploadDimensions")]
    public class UploadDimensionsInfo
    {
        [System.Xml.Serialization.XmlElement("width")]
        public double Width { get; set; }
        [System.Xml.Serialization.XmlElement("height")]
        public double Height { get; set; }
        [System.Xml.Serialization.XmlElement("bleed")]
        public double Bleed { get; set; }

        [System.Xml.Serialization.XmlElement("unit")]
        public MeasurementUnits Unit { get; set; }

        /// <summary>
        /// Parsing is handed to the XmlToType extension; this method adds no checks of its own.
        /// </summary>
        public static UploadDimensionsInfo ReadUploadDimensionsInfo(string uploadDimentionsInfo)
        {
            return uploadDimentionsInfo.XmlToType<UploadDimensionsInfo>();
        }

        /// <summary>
        /// Returns the object's XML form from TypeToXml instead of the default type name.
        /// </summary>
        public override string ToString()
        {
            return this.TypeToXml();
        }
    }
    [Serializable]
    public class ProductData
    {
        private UploadDimensionsInfo _dimensions;

        public Guid ProductId { get; set; }
        public String ProductName { get; set; }
        public Boolean IsActive { get; set; }
        public Guid SiteId { get; set; }
        public string PublicPartNum { get; set; }
        public string PrintersPartNum { get; set; }
        public string MisId { get; set; }
        public string ShortDescription { get; set; }
        public string LongDescription { get; set; }
        public bool IsInventoryTracked { get; set; }
        public string UploadDimensions { get; set; }
        public UploadDimensionsInfo UploadDimension
        {
            get
            {
                // Parsing happens only while the cache is empty. Once a non-null result is cached,
                // changing UploadDimensions does not update this value.
                if (_dimensions == null)
                    _dimensions = UploadDimensionsInfo.ReadUploadDimensionsInfo(UploadDimensions);
                return _dimensions;
            }
        }
        public String Folding { get; set; }
        public String Finishing { get; set; }
        public String Binding { get; set; }
        public String Packaging { get; set; }
        public IList<ProductAttributeItem> Attributes { get; set; }
    }

}
