/*
 * Holds the reply to informing receipts issued under a CAEA: one record for the receipt type and
 * point of sale, with its overall success flag and error text, plus detail rows for the individual
 * receipts.
 */
using System.Collections.Generic;

namespace CalreNo.Models
{
    public class FECAEADetalle
    {
        public long CbteNumero { set; get; }
        public string CbteFecha { set; get; }
        public string CAEA { set; get; }
        public string Resultado { set; get; }
        public string Observaciones { set; get; }
    }

    /// <summary>
    /// Resultado is a bool here but a string in each detail row. AdminClient builds one of these
    /// itself only on an exception, with Error set and Detalle null.
    /// </summary>
    public class FECAEAInfRta
    {
        public int CbteTipo { set; get; }
        public int PtoVenta { set; get; }
        public bool Resultado { set; get; }
        public string Error { set; get; }
        public IEnumerable<FECAEADetalle> Detalle { set; get; }
    }
}
