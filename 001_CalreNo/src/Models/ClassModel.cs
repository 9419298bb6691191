/*
 * Plain data types that Main fills from database rows and sends through its service client, plus
 * the reply shapes it serializes back to callers as JSON. An FEComprobante groups Comprobante
 * entries, each with its own VAT, tax and associated-voucher lists. FEConsulta and FEValidacion
 * carry lookups and checks, while FERespuesta, FECAEARespuesta and Constancia hold replies.
 */
using System;
using System.Collections.Generic;

namespace CalreNo.Models
{
    /// <summary>
    /// One VAT line; Main parses Id from the row's Codigo text and converts both amounts from
    /// decimal columns to double.
    /// </summary>
    public class Iva
    {
        public int Id { get; set; }
        public double BaseImp { get; set; }
        public double Importe { get; set; }
    }

    /// <summary>
    /// One tax line; Alic is read from a double column while the base and amount are converted from
    /// decimal columns.
    /// </summary>
    public class Tributo
    {
        public int Id { get; set; }
        public string Desc { get; set; }
        public double BaseImp { get; set; }
        public double Alic { get; set; }
        public double Importe { get; set; }
    }
  
    public class Opcional
    {
        public string Id { get; set; }
        public string Valor { get; set; }
    }

    /// <summary>
    /// A voucher referenced by another; PtoVta is parsed to an int, but Nro keeps the eight
    /// characters of Numero as text, leading zeros included, and Fecha is yyyyMMdd.
    /// </summary>
    public class CbteAsociado
    {
        public int Tipo { get; set; }
        public int PtoVta { get; set; }
        public string Nro { get; set; }
        public string Cuit { get; set; }
        public string Fecha { get; set; }
    }

    /// <summary>
    /// One voucher entry. Main sets CbteDesde and CbteHasta to the same number and formats the date
    /// fields as yyyyMMdd. CAEA and CbteFechaGen are filled only when Main reports CAEA vouchers,
    /// so they stay null in a CAESolicitar request.
    /// </summary>
    public class Comprobante
    {
        public int Concepto { get; set; }
        public string DocNro { get; set; }
        public int CondIva { get; set; }
        public long CbteDesde { get; set; }
        public long CbteHasta { get; set; }
        public string CbteFecha { get; set; }
        public double ImpTotal { get; set; }
        public double ImpTotConc { get; set; }
        public double ImpNeto { get; set; }
        public double ImpOpEx { get; set; }
        public double ImpTrib { get; set; }
        public double ImpIva { get; set; }
        public string FechaServDesde { get; set; }
        public string FechaServHasta { get; set; }
        public string FechaVencPago { get; set; }
        public string MonedaId { get; set; }
        public double MonedaCotiz { get; set; }
        public string CBU { get; set; }
        public string SistemaMiPyme { get; set; }
        /// <summary>
        /// Holds "S" or "N", set by Main from a boolean column.
        /// </summary>
        public string AnulacionFCE { get; set; }
        public string CAEA { get; set; }
        public string CbteFechaGen { get; set; }
        public IEnumerable<CbteAsociado> CbteAsociados { get; set; }
        public IEnumerable<Tributo> Tributos { get; set; }
        public IEnumerable<Iva> Ivas { get; set; }
        public IEnumerable<Opcional> Opcionales { get; set; }
    }

    /// <summary>
    /// Batch header: Main sets CantReg to the number of Comprobantes, and CbteTipo and PtoVenta
    /// apply to every entry in the batch.
    /// </summary>
    public class FEComprobante
    {
        public int CantReg { get; set; }
        public int CbteTipo { get; set; }
        public int PtoVenta { get; set; }
        public IEnumerable<Comprobante> Comprobantes { get; set; }
    }

    /// <summary>
    /// Identifies one voucher by number, type and point of sale for an authorization lookup.
    /// </summary>
    public class FEConsulta
    {
        public long CbteNro { get; set; }
        public int CbteTipo { get; set; }
        public int PtoVenta { get; set; }
    }

    public class FEValidacion
    {
        public string CbteModo { get; set; }
        public long CuitEmisor { get; set; }
        public int PtoVenta { get; set; }
        public int CbteTipo { get; set; }
        public long CbteNro { get; set; }
        public string CbteFch { get; set; }
        public double ImpTotal { get; set; }
        public string CodAutorizacion { get; set; }
        public string DocTipoReceptor { get; set; }
        public string DocNroReceptor { get; set; }
        public IEnumerable<Opcional> Opcionales { get; set; }
    }

    /// <summary>
    /// Reply to request, lookup and check calls; Main copies CAE, Vencimiento and Error into its
    /// ref parameters and returns Resultado.
    /// </summary>
    public class FERespuesta
    {
        public string CAE { get; set; }
        public string Vencimiento { get; set; }
        public Boolean Resultado { get; set; }
        public string Error { get; set; }
    }

    public class FECAEARespuesta
    {
        public string CAEA { get; set; }
        public int Periodo { get; set; }
        /// <summary>
        /// Orden is Int16 here, while Main's CAEA method takes its order argument as an int.
        /// </summary>
        public Int16 Orden { get; set; }
        public string VigDesde { get; set; }
        public string VigHasta { get; set; }
        public string FecTope { get; set; }
        public string FecProceso { get; set; }
        public Boolean Resultado { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Taxpayer lookup reply; on failure it carries the requested CUIT and the reason in Errores.
    /// </summary>
    public class Constancia
    {
        public long CUIT { get; set; }
        public string RazonSocial { get; set; }
        public string CondicionIva { get; set; }
        public string Domicilio { get; set; }
        public string Errores { get; set; }
    }

    public class PtoVenta
    {
        public int Nro { get; set; }
        public int EmisionTipo { get; set; }
        public bool Bloqueado { get; set; }
    }

    /// <summary>
    /// Invoice QR payload; lower-case names are the JSON field names of the tax authority's QR.
    /// </summary>
    public class QRData
    {
        /// <summary>
        /// Main sets ver to 1 in the only place it builds a QRData.
        /// </summary>
        public int ver { get; set; }
        public string fecha { get; set; }
        public long cuit { get; set; }
        public int ptoVta { get; set; }
        public int tipoCmp { get; set; }
        public int nroCmp { get; set; }
        public decimal importe { get; set; }
        public string moneda { get; set; }
        public decimal ctz { get; set; }
        public int tipoDocRec { get; set; }
        public long nroDocRec { get; set; }
        public string tipoCodAut { get; set; }
        public long codAut { get; set; }
    }
}
