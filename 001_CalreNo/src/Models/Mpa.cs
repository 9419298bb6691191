using System.Collections.Generic;

namespace CalreNo.Models
{
    /// <summary>
    /// Payment QR request body; lower-case names match the JSON field names sent.
    /// </summary>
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

    /// <summary>
    /// Empty placeholder type serialized as an empty JSON object.
    /// </summary>
    public class InternalMetadata
    {
    }

    /// <summary>
    /// Payment methods and types to exclude from the payment.
    /// </summary>
    public class PaymentMethods
    {
        public List<object> excluded_payment_methods { get; set; }
        public List<ExcludedPaymentType> excluded_payment_types { get; set; }
    }
}
