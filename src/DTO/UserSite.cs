/*
 * Holds per-user values as plain properties: a user id, an optional address book id, two flags, a
 * tax id and a short field.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public class UserSite
    {
        public Guid UserId { get; set; }

        public Guid? AddressBookId { get; set; }
        
        public bool CanViewPricing { get; set; }
        
        public bool IsTaxExempt { get; set; }
        
        public string TaxId { get; set; }
        
        public short CapturePurchaseOrder { get; set; }
    }
}
