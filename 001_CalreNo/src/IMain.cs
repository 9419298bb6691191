/*
 * COM-facing contract for late-bound callers, grouping tax-authority electronic invoice services
 * (CAE, CAEA, QR codes, CUIT lookup), QR payment requests and RIS version and message queries.
 * Most members return a string, while the bool members report success and pass details back
 * through ref or out strings.
 */
using System;
using System.Runtime.InteropServices;


namespace CalreNo
{
    /// <summary>
    /// IDispatch-only, so COM clients reach these members by name at run time rather than through a
    /// vtable.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IMain
    {
        #region Servicios AFIP
        string ValidarInstalacion(string sysId, string CUIT);
        string EstadoAfip();
        string PuntosVenta();
        string CAEUltimoComprobante(int TipoComprobante, int PtoVenta);
        /// <summary>
        /// The ref strings let COM callers receive the CAE, its expiry and any error text back in
        /// their own variables.
        /// </summary>
        bool CAESolicitar(int IdComprobante, ref string CAE, ref string VtoCAE, ref string strErr);
        bool CAEConsultar(int IdComprobante, ref string CAE, ref string VtoCAE, ref string strErr);
        bool CAEValidar(string CuitEmisor, string PtoVta, string ComprobanteFiscal, string NroComp, string FecComp, string ImpTotal, string CodAutorizacion, string DocTipoReceptor, string DocNroReceptor, ref string strErr);
        string CAEA(int Periodo, int Orden, string Accion);
        string CAEAInformarSinMovimientos(int PtoVta, string CAEA);
        string CAEAInformar(string CAEA, string ComprobanteFiscal, int IdPtoVenta, int PtoVenta);
        string CAEQRCode(string FecComp, string CuitEmisor, string PtoVta, string ComprobanteFiscal, string NroComp,
                                string ImpTotal, string Moneda, string Cotizacion, string DocTipoReceptor, string DocNroReceptor,
                                string CodAutorizacion, int IdComprobante);
        string CUITConsultar(string Cuit);

        /// <summary>
        /// out parameters must be assigned by every implementation before returning, even when the
        /// result is false.
        /// </summary>
        bool PagoQRSolicitar(string Descripcion, double Importe, string Refencia, out string Devolucion);
        bool PagoQRConsultar(string PreferenceId, out string Devolucion);
        bool PagoQRCancelar(out string Devolucion);

        #endregion

        #region Servicio RIS
        /// <summary>
        /// The RIS members take the same sysId used by ValidarInstalacion.
        /// </summary>
        string VersionesListar(string sysId);
        string VersionesNovedad(string sysId, string Version);
        string Mensajes(string sysId, string CUIT);

        #endregion Servicio RIS


    }

}
