/*
 * Wraps one HttpClient, shared by every instance, that exchanges JSON with a remote API. The
 * constructor picks the base address and restores the bearer token that an earlier GetToken saved
 * under the PATHTKN folder. GetToken logs in, saves the new token to that file, puts it in the
 * Authorization header and may upload usage data. Each other method sends one GET or POST to a
 * relative path and reads the JSON body case-insensitively into a model. Non-success statuses and
 * exceptions come back as a result object carrying the reason phrase or exception message, not as
 * thrown errors.
 */
using CalreNo.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalreNo.Business
{
    internal class AdminClient
    {

        /// <summary>
        /// Static, so header changes made by any instance, such as GetToken clearing or replacing
        /// Authorization, apply to every instance and every later call in the process.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// PATHTKN must be set in the configuration: ToString on a missing value throws during
        /// construction, before the constructor body runs.
        /// </summary>
        private readonly string fileToken = Path.Combine(ConfigurationManager.AppSettings["PATHTKN"].ToString(), "evralix_token.json");

        #region Base
        public AdminClient() {

            // Any value other than DEV or TEST, including a missing setting, selects the
            // production address. HttpClient rejects a BaseAddress change after its first request,
            // so only the first AdminClient sets it and a later one keeps it.
            if (client.BaseAddress == null)
                switch (ConfigurationManager.AppSettings["ENVIRONMENT"])
                {
                    case "DEV":
                        client.BaseAddress = new Uri("https://localhost:44327");
                        break;
                    case "TEST":
                        client.BaseAddress = new Uri("https://test-tunnel.example");
                        break;
                    default:
                        client.BaseAddress = new Uri("https://api.example");
                        break;
                }

            // Clearing first keeps repeated constructions of AdminClient from adding a second JSON
            // Accept entry to the shared header collection.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Each new AdminClient reloads the token from disk. With no file, the header gets an
            // empty token, so calls made before a successful GetToken go out without a usable
            // credential.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", LeerToken());

            // Process-wide setting: it limits connections made through ServicePointManager to TLS
            // 1.2 for the whole application, not just for this client.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;



        }
        /// <summary>
        /// Returns the saved Access_token, or an empty string when the file does not exist. The
        /// file is the JSON form of a LoginReturn written by GetToken, so both the token and
        /// Periodo are in it, but only the token is used here.
        /// </summary>
        public string LeerToken()
        {
            if (File.Exists(fileToken))
            {
                LoginReturn token;
                using (StreamReader r = new StreamReader(fileToken))
                {
                    string jsonTkn = r.ReadToEnd();
                    token = JsonSerializer.Deserialize<LoginReturn>(jsonTkn, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }
                return token.Access_token;
            }
            else
                return string.Empty;
        }
        #endregion

        #region Token
        /// <summary>
        /// Logs in with the CUIT, the system id and this machine's name. On a response carrying a
        /// token it saves the token, makes it the shared bearer header, may report usage, and
        /// returns Result true. Any other outcome returns Result false with a message.
        /// </summary>
        public async Task<TokenResult> GetToken(string sysId, string CUIT)
        {
            try
            {
                // The login request goes without the old token. If the login then fails, the
                // header stays empty for all instances until a later success or a new AdminClient
                // reads the file again.
                client.DefaultRequestHeaders.Authorization = null;

                LoginApp login = new LoginApp()
                {
                    CUIT = CUIT,
                    SysGUID = sysId,
                    Terminal = Environment.MachineName
                };

                // Default serialization keeps the declared names, so the body is an object with
                // CUIT, SysGUID and Terminal keys.
                string jsonString = JsonSerializer.Serialize(login);
                HttpResponseMessage httpResponse = await client.PostAsync(
                    "usuarios/loginapp",
                    new StringContent(jsonString, Encoding.UTF8, "application/json"));


                if (httpResponse.IsSuccessStatusCode)
                {
                    var response = httpResponse.Content.ReadAsStringAsync().Result;
                    LoginReturn token = JsonSerializer.Deserialize<LoginReturn>(response, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    // A success status with no token falls through to the status switch below. For
                    // a 200 response that gives Result false with Message "OK", the reason phrase.
                    if (!string.IsNullOrEmpty(token.Access_token))
                    {
                        // Save token in File
                        using (FileStream createStream = File.Create(fileToken))
                        {
                            await JsonSerializer.SerializeAsync(createStream, token);
                            await createStream.FlushAsync();
                        }

                        // Set before the usage upload below so that request already carries the
                        // new token.
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Access_token);

                        // Si vence el periodo envía datos de uso a la nube
                        if (token.Periodo != null)
                        {
                            DbAccess dbAccess = new DbAccess();
                            // A Movimientos of -1 skips the upload. The upload's response is not
                            // read, so its failure does not change the result. An exception here
                            // still reaches the outer catch, and GetToken then returns false
                            // although the token is already saved and in use.
                            InfoUso info_uso = dbAccess.LeerInfoUso((DateTime)token.Periodo);
                            if (info_uso.Movimientos != -1)
                            {
                                HttpResponseMessage RespUso = await client.PostAsync(
                                    "usuarios/registrouso",
                                    new StringContent(JsonSerializer.Serialize(info_uso), Encoding.UTF8, "application/json"));
                            }
                        }

                        return new TokenResult() { Result = true, Message = string.Empty };
                    }
                }

                // Only 400 and 401 get fixed Spanish messages. Any other status, for example 500,
                // reports the response's reason phrase.
                TokenResult result = new TokenResult() { Result = false };
                switch (httpResponse.StatusCode)
                {
                    case System.Net.HttpStatusCode.BadRequest:
                        result.Message = "Abono mensual impago.";
                        break;
                    case System.Net.HttpStatusCode.Unauthorized:
                        result.Message = "No existe una cuenta activa.";
                        break;
                    default:
                        result.Message = httpResponse.ReasonPhrase;
                        break;
                }

                return result;

            }
            catch (Exception ex)
            {
                return new TokenResult() { Result = false, Message = ex.Message };
            }

        }
        #endregion

        #region Métodos Genéricos
        /// <summary>
        /// Reads the body as a JSON string whatever the status. A body that is not a JSON string
        /// throws, and the exception text is returned in the same way as a real reply, so callers
        /// cannot tell the two apart by type.
        /// </summary>
        public async Task<string> Dummy()
        {
            try
            {
                HttpResponseMessage responseMessage = await client.GetAsync("fe/dummy");
                var result = responseMessage.Content.ReadAsStringAsync().Result;
                string resp = JsonSerializer.Deserialize<string>(result, new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true
                });

                return resp;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Flattens the points of sale into one string in which each entry is
        /// "Nro,EmisionTipo,Bloqueado;". Two points numbered 1 and 2 give "1,…,…;2,…,…;", and every
        /// entry, the last one too, ends with ';'. An empty list, a failed status and an exception
        /// all return an empty string.
        /// </summary>
        public async Task<string> PuntosVenta()
        {
            try
            {
                HttpResponseMessage responseMessage = await client.GetAsync("fe/puntosventa");
                if (responseMessage.IsSuccessStatusCode)
                {
                    var result = await responseMessage.Content.ReadAsStringAsync();
                    var pv = JsonSerializer.Deserialize<IEnumerable<PtoVenta>>(result,
                        new JsonSerializerOptions()
                        {
                            PropertyNameCaseInsensitive = true
                        });

                    StringBuilder lista = new StringBuilder();
                    foreach (var item in pv)
                    {
                        lista.Append($"{item.Nro},{item.EmisionTipo},{item.Bloqueado};");
                    }

                    return lista.ToString();
                }
                else
                    return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
        #endregion

        #region CAE
        /// <summary>
        /// Asks for the last receipt for one receipt type and point of sale, both sent in the query
        /// string. On an exception the error joins the message and the inner exception's text with
        /// " &gt; ", which leaves a trailing "&gt; " when there is no inner exception.
        /// </summary>
        public async Task<FERespuesta> CAEUltimoComprobante(int TipoComprobante, int PtoVenta)
        {
            try
            {

                HttpResponseMessage responseMessage = await client.GetAsync($"fe/caeultimocomprobante?TipoComprobante={TipoComprobante}&PtoVenta={PtoVenta}");
                if (responseMessage.IsSuccessStatusCode)
                {
                    var result = responseMessage.Content.ReadAsStringAsync().Result;
                    FERespuesta resp = JsonSerializer.Deserialize<FERespuesta>(result, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    return resp;
                }
                else
                {
                    return new FERespuesta()
                    {
                        Resultado = false,
                        Error = responseMessage.ReasonPhrase
                    };
                }
            }
            catch (Exception ex)
            {
                return new FERespuesta()
                {
                    Resultado = false,
                    Error = $"{ex.Message} > {ex.InnerException}"
                };
            }
        }

        /// <summary>
        /// Posts the whole receipt as JSON and returns the service's FERespuesta as is. Any
        /// non-success status becomes Resultado false with the reason phrase, and an exception
        /// gives only its message.
        /// </summary>
        public async Task<FERespuesta> CAESolicitar(FEComprobante comprobante)
        {
            try
            {
                string jsonString = JsonSerializer.Serialize(comprobante);
                HttpResponseMessage httpResponse = await client.PostAsync(
                    "fe/caesolicitar",
                    new StringContent(jsonString, Encoding.UTF8, "application/json"));

                if (httpResponse.IsSuccessStatusCode)
                {
                    var result = httpResponse.Content.ReadAsStringAsync().Result;
                    FERespuesta resp = JsonSerializer.Deserialize<FERespuesta>(result, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    return resp;
                }
                else
                {
                    return new FERespuesta()
                    {
                        Resultado = false,
                        Error = httpResponse.ReasonPhrase
                    };
                }
            }
            catch (Exception ex)
            {
                return new FERespuesta()
                {
                    Resultado = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Same request and error handling as CAESolicitar, sent to the consult path with an
        /// FEConsulta body.
        /// </summary>
        public async Task<FERespuesta> CAEConsultar(FEConsulta comprobante)
        {
            try
            {
                string jsonString = JsonSerializer.Serialize(comprobante);
                HttpResponseMessage httpResponse = await client.PostAsync(
                    "fe/caeconsultar",
                    new StringContent(jsonString, Encoding.UTF8, "application/json"));

                if (httpResponse.IsSuccessStatusCode)
                {
                    var result = httpResponse.Content.ReadAsStringAsync().Result;
                    FERespuesta resp = JsonSerializer.Deserialize<FERespuesta>(result, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    return resp;
                }
                else
                {
                    return new FERespuesta()
                    {
                        Resultado = false,
                        Error = httpResponse.ReasonPhrase
                    };
                }
            }
            catch (Exception ex)
            {
                return new FERespuesta()
                {
                    Resultado = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Same request and error handling as CAESolicitar, sent to the validate path with an
        /// FEValidacion body.
        /// </summary>
        public async Task<FERespuesta> CAEValidar(FEValidacion comprobante)
        {
            try
            {
                string jsonString = JsonSerializer.Serialize(comprobante);
                HttpResponseMessage httpResponse = await client.PostAsync(
                    "fe/caevalidar",
                    new StringContent(jsonString, Encoding.UTF8, "application/json"));

                if (httpResponse.IsSuccessStatusCode)
                {
                    var result = httpResponse.Content.ReadAsStringAsync().Result;
                    FERespuesta resp = JsonSerializer.Deserialize<FERespuesta>(result, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    return resp;
                }
                else
                {
                    return new FERespuesta()
                    {
                        Resultado = false,
                        Error = httpResponse.ReasonPhrase
                    };
                }
            }
            catch (Exception ex)
            {
                return new FERespuesta()
                {
                    Resultado = false,
                    Error = ex.Message
                };
            }
        }
        #endregion

        #region CAEA
        /// <summary>
        /// Accion "S", matched exactly and with case, selects the request path and any other value
        /// selects the consult path. Accion is also sent on in the query. Periodo 5, Orden 1 and
        /// Accion "S" post to fe/caeasolicitar?periodo=5&amp;orden=1&amp;accion=S. A null Accion
        /// throws and is returned as Resultado false.
        /// </summary>
        public async Task<FECAEARespuesta> CAEA(int Periodo, int Orden, string Accion)
        {
            try
            {
                string accion;
                if (Accion.Equals("S"))
                    accion = "caeasolicitar";
                else
                    accion = "caeaconsultar";

                // No request body: every parameter travels in the query string.
                HttpResponseMessage httpResponse = await client.PostAsync($"fe/{accion}?periodo={Periodo}&orden={Orden}&accion={Accion}", null);
                // The status code is not checked, so an error reply is parsed like a success. If
                // its body is not valid JSON, the parse exception's message becomes the Error.
                var result = httpResponse.Content.ReadAsStringAsync().Result;
                FECAEARespuesta resp = JsonSerializer.Deserialize<FECAEARespuesta>(result, new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true
                });
                return resp;
            }
            catch (Exception ex)
            {
                return new FECAEARespuesta()
                {
                    Resultado = false,
                    Error = ex.Message
                };
            }
        }

        public async Task<FECAEARespuesta> CAEAInformarSinMovimientos(int PtoVta, string CAEA)
        {
            try
            {
                // CAEA is put into the query exactly as given, with no URL encoding, so it must
                // already be safe for a URL.
                HttpResponseMessage httpResponse = await client.PostAsync($"fe/caeainformarsinmovimiento?ptovta={PtoVta}&caea={CAEA}", null);
                var result = httpResponse.Content.ReadAsStringAsync().Result;
                FECAEARespuesta resp = JsonSerializer.Deserialize<FECAEARespuesta>(result, new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true
                });
                return resp;
            }
            catch (Exception ex)
            {
                return new FECAEARespuesta()
                {
                    Resultado = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Reports one receipt issued under a CAEA. As in CAEA, the body is parsed whatever the
        /// status. On an exception the result has Detalle null, so callers must check it before
        /// enumerating.
        /// </summary>
        public async Task<FECAEAInfRta> CAEAInformar(FEComprobante comprobante)
        {
            try
            {
                string jsonString = JsonSerializer.Serialize(comprobante);
                HttpResponseMessage httpResponse = await client.PostAsync(
                    "fe/caeainformar",
                    new StringContent(jsonString, Encoding.UTF8, "application/json"));

                var result = httpResponse.Content.ReadAsStringAsync().Result;
                FECAEAInfRta resp = JsonSerializer.Deserialize<FECAEAInfRta>(result, new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true
                });
                return resp;
            }
            catch (Exception ex)
            {
                return new FECAEAInfRta()
                {
                    Resultado = false,
                    Error = ex.Message,
                    Detalle = null,
                };
            }
        }

        #endregion

        #region CUIT'S
        /// <summary>
        /// persona must be an integer in text form: both failure paths fill the CUIT field with
        /// Int64.Parse(persona). A value that does not parse throws out of this method instead of
        /// returning a Constancia.
        /// </summary>
        public async Task<Constancia> CUITConsultar(string persona)
        {
            try
            {
                HttpResponseMessage responseMessage = await client.GetAsync("fe/cuitconsultar?persona="+persona);
                if (responseMessage.IsSuccessStatusCode)
                {
                    var result = responseMessage.Content.ReadAsStringAsync().Result;
                    Constancia resp = JsonSerializer.Deserialize<Constancia>(result, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    return resp;
                }
                else
                {
                    return new Constancia()
                    {
                        CUIT = Int64.Parse(persona),
                        Errores = responseMessage.ReasonPhrase
                    };
                }
            }
            catch (Exception ex)
            {
                return new Constancia()
                {
                    CUIT = Int64.Parse(persona),
                    Errores = $"{ex.Message} > {ex.InnerException}"
                };
            }
        }
        #endregion

        #region Version
        /// <summary>
        /// On any failure it returns an object whose Resultado is null, not an empty list, so
        /// callers must check for null before enumerating.
        /// </summary>
        public async Task<VersionesResultado> VersionesListar(string sysId)
        {
            try
            {
                HttpResponseMessage responseMessage = await client.GetAsync("versiones?SysGUID="+sysId);
                if (responseMessage.IsSuccessStatusCode)
                {
                    var result = responseMessage.Content.ReadAsStringAsync().Result;
                    VersionesResultado resp = JsonSerializer.Deserialize<VersionesResultado>(result, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    return resp;
                }
                else
                {
                    return new VersionesResultado(){};
                }
            }
            catch (Exception)
            {
                return new VersionesResultado() { };
            }
        }

        /// <summary>
        /// sysId and version are concatenated into the query without encoding. A failure returns a
        /// Versiones with default values, such as Id 0 and a null Version.
        /// </summary>
        public async Task<Versiones> VersionesNovedad(string sysId, string version)
        {
            try
            {
                HttpResponseMessage responseMessage = await client.GetAsync("versiones/novedades?SysGUID=" + sysId + "&Version=" + version);
                if (responseMessage.IsSuccessStatusCode)
                {
                    var result = responseMessage.Content.ReadAsStringAsync().Result;
                    Versiones resp = JsonSerializer.Deserialize<Versiones>(result, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    return resp;
                }
                else
                {
                    return new Versiones() { };
                }
            }
            catch (Exception)
            {
                return new Versiones() { };
            }
        }
        #endregion

        #region Mensajes
        /// <summary>
        /// Fetches the messages for this system and CUIT, then posts a delivery acknowledgement for
        /// each one, one after another, before returning them all. A null Resultado makes the loop
        /// throw, and the catch turns that into an empty result.
        /// </summary>
        public async Task<MensajesResultado> Mensajes(string sysId, string CUIT)
        {
            try
            {
                HttpResponseMessage responseMessage = await client.GetAsync("mensajes?SysGUID=" + sysId + "&cuit=" + CUIT);
                if (responseMessage.IsSuccessStatusCode)
                {
                    var result = responseMessage.Content.ReadAsStringAsync().Result;
                    MensajesResultado data = JsonSerializer.Deserialize<MensajesResultado>(result, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    // Confirma la entrega de los mensajes
                    // A confirmation that fails still leaves the message in the result; it is
                    // delivered again next time.
                    foreach (var item in data.Resultado)
                    {
                        try { await client.PostAsync($"mensajes/{item.Id}", null); } catch { }
                    }

                    return data;
                }
                else
                {
                    return new MensajesResultado() { };
                }
            }
            catch (Exception)
            {
                return new MensajesResultado() { };
            }
        }
        #endregion
    }
}
