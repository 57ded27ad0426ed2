/*
 * Serializable order record made of plain auto-properties, apart from OrderDate, whose getter
 * converts a stored UTC value into the zone named by Timezone on every read. With Timezone null or
 * empty, the getter returns the stored value unchanged.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable()]
    public class OrderInfo
    {
        public System.Guid OrderID { get; set; }
        public int OrderNumber { get; set; }
        public Address OrderShipTo { get; set; }
        public UserInfo OrderedBy { get; set; }
        public string SiteDomain { get; set; }
        public System.Guid SiteID { get; set; }
        public string SiteName { get; set; }
        private System.DateTime _orderDate;
        public string PONumber { get; set; }
        public Nullable<System.DateTime> RequestShipDate { get; set; }
        public Address BillTo { get; set; }
        public string Notes { get; set; }
        public OrderInfoItem[] OrderItems { get; set; }
        public DateTime OrderDate
        {
            set { _orderDate = value; }
            // The setter stores the raw value, so once a zone is set, reading OrderDate and
            // assigning the result back shifts the stored time by the zone offset.
            get { return string.IsNullOrEmpty(Timezone) ? _orderDate :  ToLocalDate(_orderDate, Timezone); }
        }
        public decimal Total { get; set; }
        public string PromoCode { get; set; }
        public string PaymentMethodName { get; set; }
        public int NumberOfItems { get; set; }
        public System.Nullable<System.Guid> CheckoutPaymentId { get; set; }
        public bool isOpenTerms { get; set; }
        public Address PrintLocation { get; set; }
        public string LocationCode { get; set; }
        public Nullable<Decimal> Shipping { get; set; }
        public Nullable<Decimal> SubTotal { get; set; }
        public Nullable<Decimal> Tax { get; set; }
        public string Timezone { get; set; }

        /// <summary>
        /// The input is read as UTC. Unknown or malformed zone ids, and
        /// values that cannot be converted, fall back to the input unchanged.
        /// </summary>
        public static DateTime ToLocalDate(DateTime utcDate, string timeZone)
        {
            try
            {
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                // ConvertTimeFromUtc throws when the input Kind is Local, so the Kind is cleared
                // first and any input value is read as UTC.
                return TimeZoneInfo.ConvertTimeFromUtc( DateTime.SpecifyKind(utcDate, DateTimeKind.Unspecified), zone);
            }
            catch
            {
                return utcDate;
            }
        }
    }
}
