/*
 * Wraps one static HttpClient shared by every instance; each constructor resets its JSON accept
 * header, two custom headers and a bearer token taken from app settings. Get, Post, Put and Del
 * each send one request and return the live response on success. On 401 or 403 they call
 * GetRefreshToken once and retry once. Any other failure, or any exception, is logged and turned
 * into a new empty 400 response, so these methods do not throw to callers. GetRefreshToken posts
 * the refresh grant, stores the new tokens, installs the new bearer on the shared client and
 * writes the token response to a file. Because the headers live on the static client, a new
 * instance or a refresh changes authorization for every other instance too.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net;
using System.Configuration;


namespace CalreNo.Business
{
    public class MeliClient
    {
        /// <summary>
        /// Static, so all instances share one connection pool and one set of default headers, which
        /// the constructor and GetRefreshToken both change.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Set only by a successful GetRefreshToken; Get, Post, Put and Del send whatever bearer is
        /// on the shared client.
        /// </summary>
        private string AccessToken;
        private string RefreshToken;
        /// <summary>
        /// Built in a field initializer, before the constructor body runs; a missing PATHTKN key
        /// makes ToString throw, so no instance can be created without it.
        /// </summary>
        private readonly string fileJson = Path.Combine(ConfigurationManager.AppSettings["PATHTKN"].ToString(), "meli_token.json");
        /// <summary>
        /// Both are sent as query parameters in the refresh request.
        /// </summary>
        private readonly string AppId = "YOUR_APP_ID";
        private readonly string AppSecret = "YOUR_APP_SECRET";

        /// <summary>
        /// Static, so every instance logs through the same object to the same daily file.
        /// </summary>
        private static readonly ILog _log = new Log();

        public MeliClient()
        {
            #region Access token prod

            // BaseAddress can only be set before the shared client sends its first request, so
            // only the first instance sets it and a later one keeps it.
            if (client.BaseAddress == null)
                client.BaseAddress = new System.Uri(ConfigurationManager.AppSettings["MP_API_URL"] ?? "https://api.mercadolibre.com");
            // Clearing first keeps exactly one JSON Accept entry, however many instances have been
            // built.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Add appends rather than replaces, so each new instance removes these headers from
            // the shared client before adding them again.
            client.DefaultRequestHeaders.Remove("x-format-new");
            client.DefaultRequestHeaders.Remove("X-Ttl-Store-Preference");
            client.DefaultRequestHeaders.Add("x-format-new", "true");
            client.DefaultRequestHeaders.Add("X-Ttl-Store-Preference", "180");
            // Required setting: a missing MP_ACCESS_TOKEN throws here. This also replaces any
            // bearer that an earlier refresh installed on the shared client.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ConfigurationManager.AppSettings["MP_ACCESS_TOKEN"].ToString());
            #endregion
        }

        /// <summary>
        /// Renueva el token cuando expira o arranca
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetRefreshToken()
        {
            // Put back when the refresh fails, so the shared client does not go on unauthenticated.
            var Authorization = client.DefaultRequestHeaders.Authorization;
            try
            {
                // Cleared so that the expired bearer is not sent along; the token endpoint
                // receives only the credentials in the query string.
                client.DefaultRequestHeaders.Authorization = null;

                // Relative path resolved against BaseAddress; the values are concatenated as they
                // are, without URL escaping.
                string resource = "/oauth/token?grant_type=refresh_token" +
                            "&client_id=" + AppId +
                            "&client_secret=" + AppSecret +
                            "&refresh_token=" + RefreshToken;

                // No body is sent; every parameter travels in the query string.
                using var res = await client.PostAsync(resource, null);

                if (res.IsSuccessStatusCode)
                {
                    // Keys are matched without regard to case onto Token's properties. A body of
                    // literal null gives a null obj, which throws on the next line and ends up in
                    // the catch.
                    var obj = System.Text.Json.JsonSerializer.Deserialize<Token>(res.Content.ReadAsStringAsync().Result, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    this.AccessToken = obj.access_token;
                    this.RefreshToken = obj.refresh_token;

                    // Installed before the file is written, so a write failure still leaves the
                    // new bearer active even though the method returns false.
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);

                    // File.Create truncates any existing file, so it always holds only the latest
                    // token response, with all six Token properties.
                    using (FileStream createStream = File.Create(fileJson))
                    {
                        await System.Text.Json.JsonSerializer.SerializeAsync(createStream, obj);
                        await createStream.FlushAsync();
                    }


                    return true;
                }
                else
                {
                    // A non-success reply from the token endpoint restores the previous bearer, so
                    // later calls behave as they did before.
                    client.DefaultRequestHeaders.Authorization = Authorization;
                    return false;
                }
            }
            catch (Exception ex)
            {
                _log.Logger("ML Autenticacion : " + ex.Message);
                // A failure after the new token was set keeps it.
                client.DefaultRequestHeaders.Authorization ??= Authorization;
                return false;
            }
        }


        /// <summary>
        /// Obtenemos los datos de un recurso segun su Url
        /// </summary>
        /// <param name="resource">Url del recurso</param>
        /// <returns>HttpResponseMessage</returns>
        public async Task<HttpResponseMessage> Get(string resource)
        {
            try
            {
                // A relative resource is resolved against the BaseAddress set by the first
                // constructor.
                HttpResponseMessage response = await client.GetAsync(resource);
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }
                else
                {
                    // Only 401 and 403 trigger a refresh; every other non-success status is logged
                    // once and not retried.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        // There is at most one refresh and one retry per call, so a second 401 is
                        // logged rather than looping.
                        if (await this.GetRefreshToken())
                        {
                            // The rejected response is disposed before the variable is replaced by
                            // the retry's response.
                            response.Dispose();
                            response = await client.GetAsync(resource);
                            if (response.IsSuccessStatusCode)
                            {
                                return response;
                            }

                            _log.Logger($"ML GET {response.StatusCode} : {response.ReasonPhrase} - {resource}");
                        }
                        else
                        {
                            _log.Logger("ML Autenticacion : error al obtener el token");
                        }
                    }
                    else
                    {
                        _log.Logger($"ML GET {response.StatusCode} : {response.ReasonPhrase} - {resource}");
                    }

                    // Callers see 400 for every failure, whether a real 404, a 500 or an
                    // authentication failure; the original status appears only in the log line,
                    // such as "ML GET NotFound : Not Found - /items/X".
                    return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                // Timeouts, connection errors and invalid URIs are also converted to 400 here, so
                // nothing propagates.
                _log.Logger("ML GET " + ex.Message);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }


        /// <summary>
        /// Guarda o crea un post segun el recurso y el objeto a pasar
        /// </summary>
        /// <param name="resource">Url del recurso</param>
        /// <param name="body">Objeto a guardar</param>
        /// <returns>HttpResponseMessage</returns>
        public async Task<HttpResponseMessage> Post(string resource, object body)
        {
            try
            {
                // body must be an HttpContent or null; any other object fails the cast, and the
                // InvalidCastException is caught, logged and returned as 400.
                HttpResponseMessage response = await client.PostAsync(resource, (HttpContent)body);
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }
                else
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        if (await this.GetRefreshToken())
                        {
                            response.Dispose();
                            // The retry sends the same content object again.
                            response = await client.PostAsync(resource, (HttpContent)body);
                            if (response.IsSuccessStatusCode)
                            {
                                return response;
                            }

                            _log.Logger($"ML POST {response.StatusCode} : {response.ReasonPhrase} - {resource}");
                        }
                        else
                        {
                            _log.Logger("ML Autenticacion : error al obtener el token");
                        }
                    }
                    else
                    {
                        _log.Logger($"ML POST {response.StatusCode} : {response.ReasonPhrase} - {resource}");
                    }

                    return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                _log.Logger("ML POST " + ex.Message);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }


        /// <summary>
        /// Guarda o actualiza un put segun el recurso y el objeto a pasar
        /// </summary>
        /// <param name="resource">Url del recurso</param>
        /// <param name="body">Objeto a guardar</param>
        /// <returns>HttpResponseMessage</returns>
        public async Task<HttpResponseMessage> Put(string resource, object body)
        {
            try
            {
                // Same flow as Post: cast the body, retry once after a refresh on 401 or 403, and
                // return 400 on any other outcome.
                HttpResponseMessage response = await client.PutAsync(resource, (HttpContent)body);
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }
                else
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        if (await this.GetRefreshToken())
                        {
                            response.Dispose();
                            response = await client.PutAsync(resource, (HttpContent)body);
                            if (response.IsSuccessStatusCode)
                            {
                                return response;
                            }

                            _log.Logger($"ML PUT {response.StatusCode} : {response.ReasonPhrase} - {resource}");
                        }
                        else
                        {
                            _log.Logger("ML Autenticacion : error al obtener el token");
                        }
                    }
                    else
                    {
                        _log.Logger($"ML PUT {response.StatusCode} : {response.ReasonPhrase} - {resource}");
                    }

                    return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                _log.Logger("ML PUT " + ex.Message);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }


        /// <summary>
        /// Elimina un recurso segun el id pasado por parametro
        /// </summary>
        /// <param name="resource">Url del recurso</param>
        /// <returns>HttpResponseMessage</returns>
        public async Task<HttpResponseMessage> Del(string resource)
        {
            try
            {
                // Same flow as Get, with one refresh-and-retry on 401 or 403 and 400 on every
                // other failure.
                HttpResponseMessage response = await client.DeleteAsync(resource);
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }
                else
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        if (await this.GetRefreshToken())
                        {
                            response.Dispose();
                            response = await client.DeleteAsync(resource);
                            if (response.IsSuccessStatusCode)
                            {
                                return response;
                            }

                            _log.Logger($"ML DEL {response.StatusCode} : {response.ReasonPhrase} - {resource}");
                        }
                        else
                        {
                            _log.Logger("ML Autenticacion : error al obtener el token");
                        }
                    }
                    else
                    {
                        _log.Logger($"ML DEL {response.StatusCode} : {response.ReasonPhrase} - {resource}");
                    }

                    return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                _log.Logger("ML DEL " + ex.Message);
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            }
        }


        #region Private class
        /// <summary>
        /// Shape of the OAuth token response, used both to deserialize the reply and to write the
        /// token file.
        /// </summary>
        class Token
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public long expires_in { get; set; }
            public string scope { get; set; }
            /// <summary>
            /// If the returned id exceeds int range, deserialization throws, and GetRefreshToken
            /// catches it and returns false.
            /// </summary>
            public int user_id { get; set; }
            public string refresh_token { get; set; }
        }
        #endregion
    }
}
