/*
 * Exposes invoicing, taxpayer-lookup, version, message and QR-payment operations through a
 * COM-visible class whose methods block on two shared static clients and return plain strings,
 * booleans or ref/out values. ValidarInstalacion first checks a locally stored JWT and asks the
 * admin client for a new one only when none is stored or validation fails. The CAE methods read
 * vouchers from DbAccess as a DataSet with Comprobantes, IVAs, Tributos and Imputaciones tables.
 * They map those rows into the Models types, send them through client, and return either
 * JSON-serialized replies or values copied into ref parameters. CAEQRCode writes a QR bitmap to
 * disk, and the PagoQR methods create, poll and cancel a store QR order through meli using keys
 * from the application settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Gma.QrCodeNet.Encoding.Windows.Render;
using Gma.QrCodeNet.Encoding;
using CalreNo.Business;
using CalreNo.Models;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;

namespace CalreNo
{
    /// <summary>
    /// ClassInterfaceType.None generates no class interface for COM, so COM callers see only the
    /// members declared on IMain.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class Main : IMain
    {
        /// <summary>
        /// Created once per process and shared by every Main instance; every call below waits on
        /// its tasks with .Result, so a faulted task surfaces to the caller as an
        /// AggregateException.
        /// </summary>
        static readonly AdminClient client = new AdminClient();
        /// <summary>
        /// Shared client for the PagoQR methods, which pass it relative paths and read back HTTP
        /// response messages.
        /// </summary>
        static readonly MeliClient meli = new MeliClient();

        public string ValidarInstalacion(string sysId, string CUIT)
        {
            string strErr;
            bool Solicitar;

            // LeerToken returns the stored token; a null or empty value skips validation entirely
            // and goes straight to requesting a new token.
            string jwtToken = client.LeerToken();
            if (!string.IsNullOrEmpty(jwtToken))
            {
                try
                {
                    string jwtKey = "JWT_SIGNING_KEY_PLACEHOLDER";
                    string jwtIssuer = "issuer.example";
                    // Encoding.Default depends on the system code page, so these key bytes must
                    // match the bytes the token was signed with or signature validation fails.
                    var jwtKeyBytes = new SymmetricSecurityKey(Encoding.Default.GetBytes(jwtKey));
                    var jwtHandler = new JwtSecurityTokenHandler();
                    // Issuer and audience must both equal the same value; the custom
                    // LifetimeValidator replaces the built-in expiry check, so only the expiry is
                    // enforced and not-before is ignored.
                    var validationParameters = new TokenValidationParameters
                    {
                        ValidAudience = jwtIssuer,
                        ValidIssuer = jwtIssuer,
                        ValidateLifetime = true,
                        ValidateIssuerSigningKey = true,
                        LifetimeValidator = LifetimeValidator,
                        IssuerSigningKey = jwtKeyBytes
                    };
                    // Throws when the signature, issuer, audience or lifetime check fails; the
                    // discarded out value is the parsed token.
                    var jwtPrincipal = jwtHandler.ValidateToken(jwtToken, validationParameters, out _);
                    // The NameIdentifier claim must equal CUIT with an ordinal string comparison;
                    // a token issued for another client leaves Solicitar false, so no replacement
                    // is requested and the mismatch text is returned instead.
                    if (jwtPrincipal.FindFirst(ClaimTypes.NameIdentifier).Value.Equals(CUIT))
                    {
                        Solicitar = false;
                        strErr = "OK";
                    }
                    else
                    {
                        Solicitar = false;
                        strErr = "Token inválido para este cliente";
                    }
                }
                catch (SecurityTokenValidationException)
                {
                    Solicitar = true;
                    strErr = string.Empty;
                }
                catch (Exception ex)
                {
                    Solicitar = false;
                    strErr = ex.Message.ToString();
                }
            }
            else
            {
                Solicitar = true;
                strErr = string.Empty;
            }

            // The final text is decided by GetToken's result: "OK" on success, otherwise the
            // message it reports.
            if (Solicitar)
            {
                // Verifica tener un token activo
                TokenResult res = client.GetToken(sysId, CUIT).Result;
                if (res.Result)
                {
                    strErr = "OK";
                }
                else
                {
                   strErr = res.Message;
                }
            }
            return strErr;
        }

        /// <summary>
        /// Blocks until the client's Dummy call completes and returns its text unchanged.
        /// </summary>
        public string EstadoAfip()
        {
            return client.Dummy().Result;
        }

        public string PuntosVenta()
        {
            return client.PuntosVenta().Result;
        }

        /// <summary>
        /// Returns the client's reply for the last voucher of the given type and point of sale as
        /// JSON; System.Text.Json defaults keep the property names in PascalCase.
        /// </summary>
        public string CAEUltimoComprobante(int TipoComprobante, int PtoVenta)
        {
            FERespuesta res = client.CAEUltimoComprobante(TipoComprobante, PtoVenta).Result;
            return JsonSerializer.Serialize(res);
        }

        /// <summary>
        /// Requests authorization for one stored voucher: reads it by id, maps its rows to a
        /// single-entry FEComprobante, sends it, and copies the CAE, its expiry and the error text
        /// into the ref parameters, returning the service's Resultado. Without a header row the ref
        /// values are cleared and false is returned with a fixed error text.
        /// </summary>
        public bool CAESolicitar(int IdComprobante, ref string CAE, ref string VtoCAE, ref string strErr)
        {
            var dbAccess = new DbAccess();
            DataSet ds = dbAccess.LeerComprobante(IdComprobante);
            // With the null-conditional, a missing Comprobantes table compares null > 0, which is
            // false, so it takes the error branch instead of throwing.
            if (ds != null && ds.Tables["Comprobantes"]?.Rows.Count > 0)
            {
                var Ivas = new List<Iva>();
                // All child rows belong to this one voucher, so they are taken without filtering,
                // unlike CAEAInformar. Field<T> must match each column's stored type exactly
                // (decimal for most amounts, double for Alicuota and several header totals) or it
                // throws InvalidCastException.
                foreach (DataRow dr in ds.Tables["IVAs"].Rows)
                {
                    Ivas.Add(new Iva
                    {
                        Id = int.Parse(dr.Field<string>("Codigo")),
                        BaseImp = (double)dr.Field<decimal>("BaseImponible"),
                        Importe = (double)dr.Field<decimal>("Importe")
                    });
                }

                var Tributos = new List<Tributo>();
                foreach (DataRow dr in ds.Tables["Tributos"].Rows)
                {
                    Tributos.Add(new Tributo
                    {
                        Id = int.Parse(dr.Field<string>("Codigo")),
                        Desc = dr.Field<string>("Nombre"),
                        BaseImp = (double)dr.Field<decimal>("BaseImponible"),
                        Alic = dr.Field<double>("Alicuota"),
                        Importe = (double)dr.Field<decimal>("Importe")
                    });
                }

                var CbteAsociados = new List<CbteAsociado>();
                foreach (DataRow dr in ds.Tables["Imputaciones"].Rows)
                {
                    // Numero is split by position: the first four characters are the point of sale
                    // and the next eight the number. For example "000300000125" gives PtoVta 3 and
                    // Nro "00000125", kept as text with its zeros; a value shorter than twelve
                    // characters throws.
                    CbteAsociados.Add(new CbteAsociado
                    {
                        Tipo = int.Parse(dr.Field<string>("ComprobanteFiscal")),
                        PtoVta = int.Parse(dr.Field<string>("Numero").Substring(0, 4)),
                        Nro = dr.Field<string>("Numero").Substring(4, 8),
                        Cuit = dr.Field<string>("CUIT"),
                        Fecha = dr.Field<DateTime>("Fecha").ToString("yyyyMMdd")
                    });
                }

                List<Comprobante> comprobantes = new List<Comprobante>();
                // Only the first header row is used even if more are returned.
                DataRow drComprobante = ds.Tables["Comprobantes"].Rows[0];
                // CbteDesde and CbteHasta take the same number, so the request covers exactly one
                // voucher; every date becomes an eight-digit yyyyMMdd string, and AnulacionFCE
                // becomes "S" or "N".
                comprobantes.Add(new Comprobante
                {
                    Concepto = int.Parse(drComprobante.Field<string>("Concepto")),
                    DocNro = drComprobante.Field<string>("CUIT"),
                    CondIva = int.Parse(drComprobante.Field<string>("CondIva")),
                    CbteDesde = long.Parse(drComprobante.Field<string>("Numero").Substring(4, 8)),
                    CbteHasta = long.Parse(drComprobante.Field<string>("Numero").Substring(4, 8)),
                    CbteFecha = drComprobante.Field<DateTime>("Fecha").ToString("yyyyMMdd"),
                    ImpTotal = (double)drComprobante.Field<decimal>("Total"),
                    ImpTotConc = drComprobante.Field<double>("NoGravado"),
                    ImpNeto = drComprobante.Field<double>("Neto"),
                    ImpOpEx = drComprobante.Field<double>("Exento"),
                    ImpTrib = (double)drComprobante.Field<decimal>("ImpTributos"),
                    ImpIva = drComprobante.Field<double>("IVA"),
                    FechaServDesde = drComprobante.Field<DateTime>("FecServDesde").ToString("yyyyMMdd"),
                    FechaServHasta = drComprobante.Field<DateTime>("FecServHasta").ToString("yyyyMMdd"),
                    FechaVencPago = drComprobante.Field<DateTime>("Vencimiento").ToString("yyyyMMdd"),
                    MonedaId = drComprobante.Field<string>("Moneda"),
                    MonedaCotiz = drComprobante.Field<double>("Cotizacion"),
                    CBU = drComprobante.Field<string>("CBU"),
                    SistemaMiPyme = drComprobante.Field<string>("SistemaMiPyme"),
                    AnulacionFCE = drComprobante.Field<bool>("AnulacionFCE") ? "S" : "N",
                    CbteAsociados = CbteAsociados,
                    Tributos = Tributos,
                    Ivas = Ivas
                });

                FEComprobante feComprobante = new FEComprobante();
                // CantReg must agree with the single Comprobante added above; the point of sale is
                // read from the same first four characters of Numero as each entry.
                feComprobante.CantReg = 1;
                feComprobante.CbteTipo = int.Parse(drComprobante.Field<string>("ComprobanteFiscal"));
                feComprobante.PtoVenta = int.Parse(drComprobante.Field<string>("Numero").Substring(0, 4));
                feComprobante.Comprobantes = comprobantes;

                // Blocks on the service call; nothing here catches, so any exception from reading,
                // parsing or sending propagates to the caller.
                FERespuesta feRespuesta = client.CAESolicitar(feComprobante).Result;

                CAE = feRespuesta.CAE;
                VtoCAE = feRespuesta.Vencimiento;
                strErr = feRespuesta.Error;
                return feRespuesta.Resultado;
            }
            else
            {
                CAE = string.Empty;
                VtoCAE = string.Empty;
                strErr = "Error al leer el comprobante";
                return false;
            }
        }

        /// <summary>
        /// Looks up the authorization of a stored voucher by sending only its type, point of sale
        /// and number, taken from the header row exactly as in CAESolicitar; the reply fills the
        /// ref parameters the same way.
        /// </summary>
        public bool CAEConsultar(int IdComprobante, ref string CAE, ref string VtoCAE, ref string strErr)
        {
            var dbAccess = new DbAccess();
            DataSet ds = dbAccess.LeerComprobante(IdComprobante);
            if (ds != null && ds.Tables["Comprobantes"]?.Rows.Count > 0)
            {
                DataRow drComprobante = ds.Tables["Comprobantes"].Rows[0];
                FEConsulta feConsulta = new FEConsulta();
                feConsulta.CbteNro = long.Parse(drComprobante.Field<string>("Numero").Substring(4, 8));
                feConsulta.CbteTipo = int.Parse(drComprobante.Field<string>("ComprobanteFiscal"));
                feConsulta.PtoVenta = int.Parse(drComprobante.Field<string>("Numero").Substring(0, 4));
                var consulta = client.CAEConsultar(feConsulta).Result;
                CAE = consulta.CAE;
                VtoCAE = consulta.Vencimiento;
                strErr = consulta.Error;
                return consulta.Resultado;
            }
            else
            {
                CAE = string.Empty;
                VtoCAE = string.Empty;
                strErr = "Error al leer el comprobante";
                return false;
            }
        }

        /// <summary>
        /// Checks an authorization code against the given voucher data by parsing each text
        /// argument. A non-numeric CUIT, point of sale, type, number or total throws
        /// FormatException before any request is made, and ImpTotal uses the current culture's
        /// decimal separator. FecComp and the receptor fields pass through as text, and CbteModo is
        /// fixed to "CAE".
        /// </summary>
        public bool CAEValidar(string CuitEmisor, string PtoVta, string ComprobanteFiscal, string NroComp, string FecComp, string ImpTotal, string CodAutorizacion, string DocTipoReceptor, string DocNroReceptor, ref string strErr)
        {
            FEValidacion feValidacion = new FEValidacion();
            feValidacion.CbteModo = "CAE";
            feValidacion.CuitEmisor = long.Parse(CuitEmisor);
            feValidacion.PtoVenta = int.Parse(PtoVta);
            feValidacion.CbteTipo = int.Parse(ComprobanteFiscal);
            feValidacion.CbteNro = long.Parse(NroComp);
            feValidacion.CbteFch = FecComp;
            feValidacion.ImpTotal = double.Parse(ImpTotal);
            feValidacion.CodAutorizacion = CodAutorizacion;
            feValidacion.DocTipoReceptor = DocTipoReceptor;
            feValidacion.DocNroReceptor = DocNroReceptor;
            var feRespuesta = client.CAEValidar(feValidacion).Result;
            strErr = feRespuesta.Error;
            return feRespuesta.Resultado;
        }

        /// <summary>
        /// Passes period, order and action straight to the client and returns its FECAEARespuesta
        /// as JSON; Accion is not interpreted here.
        /// </summary>
        public string CAEA(int Periodo, int Orden, string Accion)
        {
            FECAEARespuesta res = client.CAEA(Periodo, Orden, Accion).Result;
            return JsonSerializer.Serialize(res);
        }

        /// <summary>
        /// Reports that no vouchers were issued under the given CAEA at one point of sale and
        /// returns the reply as JSON.
        /// </summary>
        public string CAEAInformarSinMovimientos(int PtoVta, string CAEA)
        {
            FECAEARespuesta res = client.CAEAInformarSinMovimientos(PtoVta, CAEA).Result;
            return JsonSerializer.Serialize(res);
        }


        /// <summary>
        /// Sends every voucher stored under one CAEA, type and point of sale as a single batch.
        /// IdPtoVenta selects the rows in the database while PtoVenta is the number placed in the
        /// request, so both must refer to the same point of sale.
        /// </summary>
        public string CAEAInformar(string CAEA, string ComprobanteFiscal, int IdPtoVenta, int PtoVenta)
        {
            var dbAccess = new DbAccess();
            DataSet ds = dbAccess.LeerComprobantesCAEA(CAEA, ComprobanteFiscal, IdPtoVenta);
            // Unlike CAESolicitar, an empty Comprobantes table still proceeds and sends a batch
            // with CantReg 0.
            if (ds != null)
            {
                List<Comprobante> comprobantes = new List<Comprobante>();
                foreach (DataRow drComprobante in ds.Tables["Comprobantes"].Rows)
                {
                    // Detalle IVAs
                    var Ivas = new List<Iva>();
                    // Child rows share IdMovimiento with their header, so DataTable.Select filters
                    // each table per voucher; the id is an int, so the filter is a plain numeric
                    // comparison such as "IdMovimiento = 57".
                    foreach (DataRow dr in ds.Tables["IVAs"].Select($"IdMovimiento = {drComprobante.Field<int>("IdMovimiento")}"))
                    {
                        Ivas.Add(new Iva
                        {
                            Id = int.Parse(dr.Field<string>("Codigo")),
                            BaseImp = (double)dr.Field<decimal>("BaseImponible"),
                            Importe = (double)dr.Field<decimal>("Importe")
                        }) ;
                    }

                    // Detalle tributos
                    var Tributos = new List<Tributo>();
                    foreach (DataRow dr in ds.Tables["Tributos"].Select($"IdMovimiento = {drComprobante.Field<int>("IdMovimiento")}"))
                    {
                        Tributos.Add(new Tributo
                        {
                            Id = int.Parse(dr.Field<string>("Codigo")),
                            Desc = dr.Field<string>("Nombre"),
                            BaseImp = (double)dr.Field<decimal>("BaseImponible"),
                            Alic = dr.Field<double>("Alicuota"),
                            Importe = (double)dr.Field<decimal>("Importe")
                        });
                    }

                    // Comprobantes asociados
                    var CbteAsociados = new List<CbteAsociado>();
                    foreach (DataRow dr in ds.Tables["Imputaciones"].Select($"IdMovimiento = {drComprobante.Field<int>("IdMovimiento")}"))
                    {
                        CbteAsociados.Add(new CbteAsociado
                        {
                            Tipo = int.Parse(dr.Field<string>("ComprobanteFiscal")),
                            PtoVta = int.Parse(dr.Field<string>("Numero").Substring(0, 4)),
                            Nro = dr.Field<string>("Numero").Substring(4, 8),
                            Cuit = dr.Field<string>("CUIT"),
                            Fecha = dr.Field<DateTime>("Fecha").ToString("yyyyMMdd")
                        });
                    }

                    // Besides the CAESolicitar fields, each entry carries the CAEA taken from the
                    // row's CAE column and CbteFechaGen as a fourteen-digit yyyyMMddHHmmss
                    // timestamp from FechaAlta.
                    comprobantes.Add(new Comprobante
                    {
                        Concepto = int.Parse(drComprobante.Field<string>("Concepto")),
                        DocNro = drComprobante.Field<string>("CUIT"),
                        CondIva = int.Parse(drComprobante.Field<string>("CondIva")),
                        CbteDesde = long.Parse(drComprobante.Field<string>("Numero").Substring(4, 8)),
                        CbteHasta = long.Parse(drComprobante.Field<string>("Numero").Substring(4, 8)),
                        CbteFecha = drComprobante.Field<DateTime>("Fecha").ToString("yyyyMMdd"),
                        ImpTotal = (double)drComprobante.Field<decimal>("Total"),
                        ImpTotConc = drComprobante.Field<double>("NoGravado"),
                        ImpNeto = drComprobante.Field<double>("Neto"),
                        ImpOpEx = drComprobante.Field<double>("Exento"),
                        ImpTrib = (double)drComprobante.Field<decimal>("ImpTributos"),
                        ImpIva = drComprobante.Field<double>("IVA"),
                        FechaServDesde = drComprobante.Field<DateTime>("FecServDesde").ToString("yyyyMMdd"),
                        FechaServHasta = drComprobante.Field<DateTime>("FecServHasta").ToString("yyyyMMdd"),
                        FechaVencPago = drComprobante.Field<DateTime>("Vencimiento").ToString("yyyyMMdd"),
                        MonedaId = drComprobante.Field<string>("Moneda"),
                        MonedaCotiz = drComprobante.Field<double>("Cotizacion"),
                        CBU = drComprobante.Field<string>("CBU"),
                        SistemaMiPyme = drComprobante.Field<string>("SistemaMiPyme"),
                        AnulacionFCE = drComprobante.Field<bool>("AnulacionFCE") ? "S" : "N",
                        CAEA = drComprobante.Field<string>("CAE"),
                        CbteFechaGen = drComprobante.Field<DateTime>("FechaAlta").ToString("yyyyMMddHHmmss"),
                        CbteAsociados = CbteAsociados,
                        Tributos = Tributos,
                        Ivas = Ivas
                    });
                }

                FEComprobante feComprobante = new FEComprobante();
                // CantReg is the number of vouchers collected; the type comes from the parameter,
                // which the database query also used to select these rows.
                feComprobante.CantReg = comprobantes.Count();
                feComprobante.CbteTipo = int.Parse(ComprobanteFiscal);
                feComprobante.PtoVenta = PtoVenta;
                feComprobante.Comprobantes = comprobantes;

                FECAEAInfRta res = client.CAEAInformar(feComprobante).Result;
                return JsonSerializer.Serialize(res);
            }
            else
            {
                // A null DataSet becomes a reply with Resultado false and a fixed message, so the
                // caller still receives parseable JSON.
                var res = new FECAEAInfRta();
                res.Resultado = false;
                res.Error = "Error al leer los comprobantes";
                return JsonSerializer.Serialize(res);
            }
        }

        /// <summary>
        /// Builds the invoice QR image and returns the path of the saved bitmap, or an empty string
        /// if any step throws, since the catch swallows every exception. The encoded text is the
        /// QRData object serialized to JSON, UTF-8 encoded, Base64-encoded and appended to the
        /// fixed URL.
        /// </summary>
        public string CAEQRCode(string FecComp, string CuitEmisor, string PtoVta, string ComprobanteFiscal, string NroComp, string ImpTotal, string Moneda, string Cotizacion, string DocTipoReceptor, string DocNroReceptor, string CodAutorizacion, int IdComprobante)
        {
            // The file sits next to the executing assembly and is named by the voucher id padded
            // to ten digits; for example id 42 gives "0000000042.bmp". Any non-numeric argument
            // fails its Parse call below and yields an empty result; ver is set to 1 and
            // tipoCodAut is fixed to "E".
            try
            {
                // Define la ruta del archivo
                string strQRFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    $"{IdComprobante:0000000000}" + ".bmp");

                // Convierte en Json
                var oQR = new QRData
                {
                    ver = 1,
                    fecha = FecComp,
                    cuit = long.Parse(CuitEmisor),
                    ptoVta = int.Parse(PtoVta),
                    tipoCmp = int.Parse(ComprobanteFiscal),
                    nroCmp = int.Parse(NroComp),
                    importe = decimal.Parse(ImpTotal),
                    moneda = Moneda,
                    ctz = decimal.Parse(Cotizacion),
                    tipoDocRec = int.Parse(DocTipoReceptor),
                    nroDocRec = long.Parse(DocNroReceptor),
                    tipoCodAut = "E",
                    codAut = long.Parse(CodAutorizacion)
                };

                // System.Text.Json writes the property names exactly as declared, such as ptoVta
                // and nroCmp, with numeric values unquoted.
                string strQR = JsonSerializer.Serialize(oQR);

                // Codifica en Base64
                byte[] bytes = Encoding.UTF8.GetBytes(strQR);
                // This is standard Base64 rather than the URL-safe variant, so the text may
                // contain '+', '/' and '=' characters.
                string strQRBase64 = Convert.ToBase64String(bytes);

                // Formatea la URL del QR
                string url = "https://www.afip.gob.ar/fe/qr/?p=" + strQRBase64;

                // Crear objeto de código QR
                new QrEncoder(ErrorCorrectionLevel.H).TryEncode(url, out QrCode qrCode);
                // The encoder above uses error correction level H; the renderer draws the matrix
                // at a fixed code size of 120 with no quiet zone into a memory stream as BMP. That
                // stream is then loaded into a Bitmap and saved to the file path.
                using (MemoryStream ms = new MemoryStream())
                {
                    new GraphicsRenderer(new FixedCodeSize(120, QuietZoneModules.Zero), Brushes.Black, Brushes.White).WriteToStream(qrCode.Matrix, ImageFormat.Bmp, ms);
                    using (Bitmap ImagenQR = new Bitmap(ms))
                    {
                        ImagenQR.Save(strQRFile);
                    }
                }

                return strQRFile;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the taxpayer lookup for Cuit as JSON; the text is handed to the client without
        /// parsing.
        /// </summary>
        public string CUITConsultar(string Cuit)
        {
            Constancia res = client.CUITConsultar(Cuit).Result;
            return JsonSerializer.Serialize(res);
        }

        /// <summary>
        /// This method and the two after it forward their arguments to client unchanged and return
        /// the reply serialized as JSON.
        /// </summary>
        public string VersionesListar(string sysId)
        {
            VersionesResultado res = client.VersionesListar(sysId).Result;
            return JsonSerializer.Serialize(res);
        }

        public string VersionesNovedad(string sysId, string Version)
        {
            Versiones res = client.VersionesNovedad(sysId, Version).Result;
            return JsonSerializer.Serialize(res);
        }

        public string Mensajes(string sysId, string CUIT)
        {
            MensajesResultado res = client.Mensajes(sysId, CUIT).Result;
            return JsonSerializer.Serialize(res);
        }

        /// <summary>
        /// Publishes a one-item order for the configured point of sale and returns the created
        /// order id through Devolucion, or the HTTP reason phrase on a non-success status.
        /// </summary>
        public bool PagoQRSolicitar(string Descripcion, double Importe, string Refencia, out string Devolucion)
        {
            // Request
            string strToken = ConfigurationManager.AppSettings["MP_ACCESS_TOKEN"].ToString();
            // The user id is the access token's text after its last hyphen, so "abc-def-123" gives
            // "123", and a token with no hyphen yields the whole token because LastIndexOf returns
            // -1. A missing setting makes ToString throw NullReferenceException.
            string UserId = strToken.Substring(strToken.LastIndexOf("-") + 1);
            string PosId = ConfigurationManager.AppSettings["MP_POS_ID"].ToString();

            var request = new QRRequest();
            request.external_reference = Refencia;
            // MP_SPONSOR_ID must parse as an int, otherwise FormatException is thrown before any
            // request.
            request.sponsor_id = int.Parse(ConfigurationManager.AppSettings["MP_SPONSOR_ID"].ToString());
            // Quantity is 1, so unit_price carries the whole amount; the currency is fixed to ARS,
            // and the picture path reuses the same user id.
            request.items = new List<Item>
            {
                new Item()
                {
                    id = "",
                    title = Descripcion,
                    currency_id = "ARS",
                    unit_price = Importe,
                    quantity = 1,
                    description = "",
                    picture_url = "https://images.example/img/customers/" + UserId + ".jpg"
                }
            };

            var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
            // The path combines the user and POS ids; PagoQRCancelar deletes the order at the same
            // path.
            var response = meli.Post("/mpmobile/instore/qr/" + UserId + "/" + PosId, content).Result;
            if (response.IsSuccessStatusCode)
            {
                // Case-insensitive matching maps the response's JSON field names onto QRResponse.
                var qrResponse = JsonSerializer.Deserialize<QRResponse>(response.Content.ReadAsStringAsync().Result, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                Devolucion = qrResponse.id;
                return true;
            }
            else
            {
                Devolucion = response.ReasonPhrase;
                return false;
            }
        }

        /// <summary>
        /// Confirms payment for a preference id by searching merchant orders and checking their
        /// payments; on a non-success status the reason phrase is returned with false.
        /// </summary>
        public bool PagoQRConsultar(string PreferenceId, out string Devolucion)
        {
            var response = meli.Get("/merchant_orders/search?preference_id=" + PreferenceId).Result;

            if (response.IsSuccessStatusCode)
            {
                // The response root must contain an elements array; GetProperty throws
                // KeyNotFoundException if it is missing.
                using var jDoc = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result);
                JsonElement jDocRoot = jDoc.RootElement;
                jDocRoot = jDocRoot.GetProperty("elements");
                JsonElement.ArrayEnumerator jDocElements = jDocRoot.EnumerateArray();

                // The first order that is paid and whose approved payments add up exactly to its
                // total wins. For example, a total of 100 with approved payments of 60 and 40
                // matches, while an approved 60 plus a rejected 40 does not; payments with other
                // statuses are ignored.
                foreach (var element in jDocElements)
                {
                    var merchantOrder = JsonSerializer.Deserialize<MerchantOrder>(element.ToString(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (merchantOrder.order_status.Equals("paid"))
                    {
                        decimal totalPaid = 0;
                        string IdPago = string.Empty;
                        foreach (var item in merchantOrder.payments)
                        {
                            if (item.status.Equals("approved"))
                            {
                                // When several payments are approved, the id of the last approved
                                // one in the list is returned.
                                IdPago = item.id.ToString();
                                // Amounts are summed as decimals, so payments such as 0.1 and 0.2
                                // equal a total of 0.3 in the exact comparison below.
                                totalPaid += (decimal)item.total_paid_amount;
                            }
                        }

                        if ((decimal)merchantOrder.total_amount == totalPaid)
                        {
                            Devolucion = IdPago;
                            return true;
                        }
                    }
                }

                // Reached when no order qualifies, including an empty elements array.
                Devolucion = "No se puede confirmar el pago.";
                return false;
            }
            else
            {
                Devolucion = response.ReasonPhrase;
                return false;
            }
        }

        /// <summary>
        /// Deletes the QR order at the user and POS path built exactly as in PagoQRSolicitar;
        /// success returns an empty Devolucion.
        /// </summary>
        public bool PagoQRCancelar(out string Devolucion)
        {
            // Request
            string strToken = ConfigurationManager.AppSettings["MP_ACCESS_TOKEN"].ToString();
            string UserId = strToken.Substring(strToken.LastIndexOf("-") + 1);
            string PosId = ConfigurationManager.AppSettings["MP_POS_ID"].ToString();

            var response = meli.Del("/mpmobile/instore/qr/" + UserId + "/" + PosId).Result;
            if (response.IsSuccessStatusCode)
            {
                Devolucion = string.Empty;
                return true;
            }
            else
            {
                Devolucion = response.ReasonPhrase;
                return false;
            }
        }

        /// <summary>
        /// Accepts a token only if it carries an expiry later than the current UTC time, so a token
        /// without an expiry is rejected and notBefore is ignored. A false result makes
        /// ValidateToken throw, which ValidarInstalacion treats as a reason to request a new token.
        /// </summary>
        private bool LifetimeValidator(DateTime? notBefore, DateTime? expires, SecurityToken securityToken, TokenValidationParameters validationParameters)
        {
            if (expires != null)
            {
                if (DateTime.UtcNow < expires) return true;
            }
            return false;
        }
    }
}
