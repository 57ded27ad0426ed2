/*
 * Carries a brand's identity, its admin, marketing, documentation and platform URLs, support
 * contacts and shipping configuration text, with no logic of its own.
 */
using System;


namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class Brand
    {
        public Guid BrandId { get; set; }
        public String BrandName { get; set; }
        public String VarName { get; set; }
        public String AdminUrl { get; set; }
        /// <summary>
        /// Stored beside AdminUrl; nothing here picks one of the two.
        /// </summary>
        public String AdminUrlNew { get; set; }
        public String MarketingUrl { get; set; }
        public String DocumentationUrl { get; set; }
        public String TechSupportEmail { get; set; }
        public String ShippingConfig { get; set; }
        public String TechSupportPhone { get; set; }
        public String PlatformUrl { get; set; }
    }
}
