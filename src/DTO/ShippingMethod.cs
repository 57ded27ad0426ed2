/*
 * Describes a carrier service with its tracking settings, shipping configuration text, a maximum
 * weight and an active flag, with no logic.
 */
using Ellalix.Cyrorel.Tools.AWI.Entities;
using System;


namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class ShippingMethod
    {
        public String Carrier { get; set; }
        public String ServiceName { get; set; }
        public String TrackingMethod { get; set; }
        public String TrackingUrl { get; set; }
        public String CarrierServiceCode { get; set; }
        public String ShippingConfig { get; set; }
        /// <summary>
        /// Holds whole numbers only; no unit is recorded here.
        /// </summary>
        public Int32 MaxWt { get; set; }
        public Boolean IsActive { get; set; }
    }
}
