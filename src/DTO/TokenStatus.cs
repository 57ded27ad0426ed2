/*
 * Groups three plain data types. TokenStatus carries a single validity flag; Subscriber holds a
 * subscriber's identity, settings, brand, sites and module permissions; ModulePermission holds two
 * module flags. None of them contains logic.
 */
using System;
using System.Collections.Generic;


namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public class TokenStatus
    {
        public bool Valid { get; set; }

    }
    [Serializable]
    public class Subscriber
    {
        /// <summary>
        /// BrandId and Brand are set separately; nothing here keeps Brand.BrandId equal to it.
        /// </summary>
        public Guid BrandId { get; set; }
        public string PlanName { get; set; }

        public Guid SubscriberId { get; set; }
        public string SubscriberName { get; set; }
        public string ShortName { get; set; }
        public bool IsActive { get; set; }

        public string TZ { get; set; }
        public string Culture { get; set; }

        public string TaxStructure { get; set; }
        public string Domain { get; set; }
        public Brand Brand { get; set; }

        public IList<Site> Sites { get; set; }
        public ModulePermission Permissions { get; set; }
    }
    public class ModulePermission
    {
        public bool CanUseCanon { get; set; }
        public bool CanUseEFI { get; set; }
    }
}
