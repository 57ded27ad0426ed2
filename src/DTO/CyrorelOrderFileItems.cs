/*
 * Describes one file attached to an order: its name, relative path, download link, and whether it
 * was generated. In arrays each one is written as a FileItem element.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    [XmlType(TypeName = "FileItem")]
    public class CyrorelOrderFileItems
    {
        [XmlElement(Order = 0)]
        public string FileName { get; set; }

        [XmlElement(Order = 1)]
        public string RelativePathName { get; set; }

        [XmlElement(Order = 2)]
        public string DownloadURL { get; set; }

        [XmlElement(Order = 3)]
        public bool IsGeneratedFile { get; set; }
    }
}
