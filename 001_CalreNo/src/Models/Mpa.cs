/*
 * JSON shapes for a payment service: a QR order request with its items, the id in the reply, and
 * merchant order search results with their payments. Property names are written in the JSON's
 * snake_case, so serializing by declared name needs no renaming.
 */
using System.Collections.Generic;

namespace CalreNo.Models
{
    public class QRRequest
    {
        public string external_reference { get; set; }
        public int sponsor_id { get; set; }
        public List<Item> items { get; set; }
    }

    public class Payer
    {
        public int id { get; set; }
        public string email { get; set; }
    }

    public class ExcludedPaymentType
    {
        public string id { get; set; }
    }

    public class InternalMetadata
    {
    }

    public class PaymentMethods
    {
        /// <summary>
        /// Elements keep no declared type; System.Text.Json reads each one as a JsonElement.
        /// </summary>
        public List<object> excluded_payment_methods { get; set; }
        public List<ExcludedPaymentType> excluded_payment_types { get; set; }
    }

    public class Item
    {
        public string id { get; set; }
        public string title { get; set; }
        public string currency_id { get; set; }
        public double unit_price { get; set; }
        public int quantity { get; set; }
        public string description { get; set; }
        public string picture_url { get; set; }
    }

    public class QRResponse
    {
        public string id { get; set; }
    }

    /// <summary>
    /// One order found by merchant_orders/search, with the payments made on it.
    /// </summary>
    public class MerchantOrder
    {
        public string order_status { get; set; }
        public double total_amount { get; set; }
        public List<Payment> payments { get; set; }
    }

    public class Payment
    {
        public long id { get; set; }
        public string status { get; set; }
        public double total_paid_amount { get; set; }
    }
}
