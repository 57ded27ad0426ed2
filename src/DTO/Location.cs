/*
 * Serializable data holder for a location record, with GUID ids, an active flag, two text fields
 * and an optional nested Address.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class Location
    {
        public Guid SubscriberId { get; set; }

        public Guid LocationId { get; set; }

        public Guid? AddressId { get; set; }

        public bool IsActive { get; set; }

        public string GeneralInfo { get; set; }

        public string Code { get; set; }

        public Guid? SiteId { get; set; }

        /// <summary>
        /// Nothing here keeps this object in step with AddressId.
        /// </summary>
        public Address Address { get; set; }
    }
}
