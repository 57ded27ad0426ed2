/*
 * Describes one asset for XML exchange: its identity and type, download and thumbnail locations,
 * flags, and the subscriber, site, group, user and product it is scoped to. All twenty-seven
 * members carry an explicit Order from 0 to 26, so the element sequence is fixed whatever the
 * declaration order. A new member needs its own Order, or XmlSerializer rejects the type.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// The XmlType name AssetItem, not the class name, names this type in schemas and names the
    /// items when assets are written inside an array.
    /// </summary>
    [Serializable]
    [XmlType(TypeName = "AssetItem")]
    public class CyrorelAsset
    {
        [XmlElement(Order = 0)]
        public Guid AssetID { get; set; }

        [XmlElement(Order = 1)]
        public string AssetType { get; set; }

        [XmlElement(Order = 2)]
        public string Name { get; set; }

        [XmlElement(Order = 3)]
        public string Description { get; set; }

        [XmlElement(Order = 4)]
        public string DownloadURL { get; set; }

        [XmlElement(Order = 5)]
        public string ExternalAssetThumbnailPath { get; set; }
        
        /// <summary>
        /// Written as an ExternalAssetThumbnail wrapper holding one string element per entry. A
        /// null array leaves the wrapper out.
        /// </summary>
        [XmlArray(Order = 6)]
        public string[] ExternalAssetThumbnail { get; set; }

        [XmlElement(Order = 7)]
        public string ThumbnailURLs { get; set; }

        [XmlElement(Order = 8)]
        public string ThumbnailXLURL { get; set; }

        [XmlElement(Order = 9)]
        public bool UserDownloadable { get; set; }

        [XmlElement(Order = 10)]
        public bool IsLocal { get; set; }

        [XmlElement(Order = 11)]
        public bool GenerateThumbnailForExternalURL { get; set; }

        [XmlElement(Order = 12)]
        public bool Succeeded { get; set; }

        [XmlElement(Order = 13)]
        public string UsageType { get; set; }

        [XmlElement(Order = 14)]
        public Guid SubscriberId { get; set; }

        [XmlElement(Order = 15)]
        public Guid SiteId { get; set; }

        /// <summary>
        /// These three are nullable, so an asset can lack a group, user or product, unlike
        /// SubscriberId and SiteId, which are always written.
        /// </summary>
        [XmlElement(Order = 16)]
        public Guid? GroupId { get; set; }

        [XmlElement(Order = 17)]
        public Guid? UserId { get; set; }

        [XmlElement(Order = 18)]
        public Guid? ProductId { get; set; }

        [XmlElement(Order = 19)]
        public string SiteDomain { get; set; }

        [XmlElement(Order = 20)]
        public string GroupName { get; set; }

        [XmlElement(Order = 21)]
        public string UserUniqueName { get; set; }

        [XmlElement(Order = 22)]
        public string ProductURLName { get; set; }

        [XmlElement(Order = 23)]
        public bool FileStatus { get; set; }

        [XmlElement(Order = 24)]
        public string RetAssetName { get; set; }

        [XmlElement(Order = 25)]
        public string AssetCategory { get; set; }

        [XmlElement(Order = 26)]
        public bool Delete { get; set; }
    }
}
