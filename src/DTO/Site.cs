/*
 * Describes a site and its store settings. Site holds identity, URLs, culture, a SiteStore and a
 * list of SiteDomain entries. SiteStore holds checkout, tax, purchase order, budget and navigation
 * settings plus a Location. Neither type enforces any of these settings; they only carry values.
 */
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using System;
using System.Collections.Generic;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class Site
    {
        public Guid SubscriberId { get; set; }
        public Guid SiteId { get; set; }
        public String SiteName { get; set; }
        public Boolean IsActive { get; set; }
        public String Url { get; set; }
        public String SiteType { get; set; }
        public String StartUrl { get; set; }
        public String Culture { get; set; }
        public String MisId { get; set; }
        public SiteStore SiteStore { get; set; }
        /// <summary>
        /// PrimaryDomain is a separate string; nothing here derives it from SiteDomains or their
        /// IsCanonical flags.
        /// </summary>
        public string PrimaryDomain { get; set; }
        public IList<SiteDomain> SiteDomains {get;set;}

    
    }
    /// <summary>
    /// Nullable members such as CaptureTaxId and AllowGuestCheckout can be unset as well as true or
    /// false.
    /// </summary>
    public class SiteStore
    {
        public Guid SiteId { get; set; }
        public String TaxStructure { get; set; }
        public String NavType { get; set; }
        public String MisId { get; set; }
        public String ShippingConfig { get; set; }
        public Guid? SubscriberLocationId { get; set; }
        public String BillToDeptOption { get; set; }
        public String CheckoutConversionTracking { get; set; }
        public bool CaptureReqShipDate { get; set; }
        /// <summary>
        /// A Byte? allows a default of 0 through 255 days, and null means no default is stored.
        /// </summary>
        public Byte? DefaultShipDays { get; set; }
        public String PurchaseOrderPrompt { get; set; }
        /// <summary>
        /// CapturePurchaseOrder and ShoppingCartRedirectOption are bytes rather than booleans, so
        /// they can hold more than two values; their meanings are not defined here.
        /// </summary>
        public Byte CapturePurchaseOrder { get; set; }
        public String LogoutUrl { get; set; }
        public String ContinueShoppingUrl { get; set; }
        public String BackToCatalogUrl { get; set; }
        public String AnonymousCartInstructions { get; set; }
        public String CXMLUrl { get; set; }
        public String TaxId { get; set; }
        public bool? CaptureTaxId { get; set; }
        public String TaxIDName { get; set; }
        public bool AllowCustomPONumber { get; set; }
        public bool ValidatePONumber { get; set; }
        public bool CaptureBillingAddress { get; set; }
        public String ProductQuickViewText { get; set; }
        public bool? AllowGuestCheckout { get; set; }
        public String TaxPrompt { get; set; }
        public String TaxIdMask { get; set; }
        public Guid? ShipFromLocation { get; set; }
        public Boolean ListPOCodeBasedOnBilling { get; set; }
        public Boolean IsEnableBudget { get; set; }
        public String BudgetPrompt { get; set; }
        public Byte ShoppingCartRedirectOption { get; set; }
        public bool SelectShipAddress { get; set; }
        public String ProofType { get; set; }
        public string ExternalOrderItemValidationServiceUrl { get; set; }
        public string ExternalOrderItemValidationServiceToken { get; set; }
        
        public Location Location { get; set; }
    }
    
}
