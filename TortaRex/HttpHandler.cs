/*
 * Sends the service's HTTP calls and keeps a long-lived notification stream open. DoPostRequest
 * builds a fresh client for each call, attaches session cookies and the static proxy settings, and
 * returns the response or null on failure. GetResponseBody then blocks on that task to read the
 * body. DoGetRequestLogin opens a streaming GET, raises NotificationOccured for each received
 * line, and calls itself again when the connection breaks while a network is available.
 * proxySettings is static, so the last value set applies to all instances.
 */
using DRABEVEX.Services.Core.Configuration;
using DRABEVEX.Services.Core.Configurations;
using DRABEVEX.Services.Core.Objects;
using DRABEVEX.Services.Core.Utilities;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;

namespace TortaRex
{
    public class HttpHandler
    {
        /// <summary>
        /// Raised from a thread-pool thread with a null sender, once per streamed line other than
        /// those containing NEGOTIATED.
        /// </summary>
        public event StartEventHandler NotificationOccured;
        public delegate void StartEventHandler(object sender, NotificationEventArgs e);
       

        /// <summary>
        /// Null means no proxy; ChatService's constructor sets it.
        /// </summary>
        public static ProxySettings proxySettings { get; set; }

        /// <summary>
        /// How long the notification stream waits before it tries again to open.
        /// </summary>
        private static readonly System.TimeSpan ReconnectDelay = System.TimeSpan.FromSeconds(5);


        public async System.Threading.Tasks.Task<HttpResponseMessage> DoPostRequest(string url, string reqBody, UserSession userSession, string httpMethod = "Post")
        {
            try
            {
              
                HttpClientHandler handler = new HttpClientHandler();
                handler.Proxy = null;
                handler.UseProxy = false;
                handler.AllowAutoRedirect = true;
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                handler.Credentials = CredentialCache.DefaultCredentials;
                // The session's string form is stored as cookies for this URL; without a session
                // an empty container is used.
                if (userSession != null && !string.IsNullOrEmpty(userSession.ToString()))
                {
                    handler.CookieContainer.SetCookies(new Uri(url), userSession.ToString());
                }
                else
                {
                    handler.CookieContainer = new CookieContainer();
                }

                using (HttpClient client = new HttpClient(handler))
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
                    // The method name is matched case-insensitively; anything other than get or
                    // put falls through to POST below.
                    if (httpMethod.Equals("put", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Method = HttpMethod.Put;
                    }

                    request.Headers.Add("user-agent", ConfigManager.UserAgent);
                    request.Content = new StringContent(reqBody, Encoding.UTF8, "application/json");
                    request.Headers.Add("Accept", "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
                    if (proxySettings != null)
                    {
                        // With proxy settings present, an explicit address and port is used when
                        // IsProxyAttached, otherwise the system proxy.
                        handler.UseProxy = true;
                        if (proxySettings.IsProxyAttached)
                        {
                            handler.Proxy = new WebProxy(proxySettings.ProxyAddress, proxySettings.ProxyPort);
                            if (proxySettings.IsProxyPasswordRequired)
                            {
                                handler.Proxy.Credentials = new NetworkCredential(proxySettings.ProxyUsername, proxySettings.ProxyPassword);
                                request.Headers.Add("Proxy-Authorization", Utilities.GetAuthenticationValue("Basic", proxySettings.ProxyUsername, proxySettings.ProxyPassword));
                            }
                        }
                        else
                        {
                            handler.Proxy = WebRequest.GetSystemWebProxy();
                        }
                    }

                    System.Net.Http.HttpResponseMessage response;

                    // GET sends no content; PUT and POST send the UTF-8 JSON body built above.
                    if (httpMethod.Equals("get",StringComparison.OrdinalIgnoreCase))
                    {
                        response = await client.GetAsync(new Uri(url)).ConfigureAwait(false);
                    }
                    else if (httpMethod.Equals("put", StringComparison.OrdinalIgnoreCase))
                    {
                        response = await client.PutAsync(new Uri(url), request.Content).ConfigureAwait(false);
                    }
                    else
                    {
                        response = await client.PostAsync(new Uri(url), request.Content).ConfigureAwait(false);
                    }
                    // Any non-2xx status throws here and is caught below, so callers see null for
                    // HTTP errors as well as for network failures.
                    response.EnsureSuccessStatusCode();
                    

                    return response;
                }
            }
            catch (Exception)
            {
            }

            // Null is the only failure signal; ChatService.GetJsonResponse turns it into an
            // exception.
            return null;
        }
        /// <summary>
        /// Returns to its caller at the first pending await; the caller cannot await or catch what
        /// happens after that.
        /// </summary>
        public async void DoGetRequestLogin(string url, UserSession userSession)
        {
            try
            {
               
                HttpClientHandler handler = new HttpClientHandler();
                handler.Proxy = null;
                handler.UseProxy = false;

                HttpClient client = new HttpClient(handler);
                
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(url));
                
                request.Headers.Add("user-agent", ConfigManager.UserAgent);
                request.Headers.Add("Connection", "Keep-Alive");
                // These headers ask the server to keep the connection open, since the response
                // body is read as an open-ended stream.
                request.Headers.Add("Keep-Alive", "timeout=999, max=0");
                request.Headers.Add("Accept", "*/*");


                if (proxySettings != null)
                {
                    handler.UseProxy = true;
                    if (proxySettings.IsProxyAttached)
                    {
                        handler.Proxy = new WebProxy(proxySettings.ProxyAddress, proxySettings.ProxyPort);
                        if (proxySettings.IsProxyPasswordRequired)
                        {
                            handler.Proxy.Credentials = new NetworkCredential(proxySettings.ProxyUsername, proxySettings.ProxyPassword);
                            request.Headers.Add("Proxy-Authorization", Utilities.GetAuthenticationValue("Basic", proxySettings.ProxyUsername, proxySettings.ProxyPassword));
                        }
                    }
                    else
                    {
                        handler.Proxy = WebRequest.GetSystemWebProxy();
                    }
                }

                // ResponseHeadersRead lets the call return once headers arrive, so the body can be
                // read line by line while the server keeps writing.
                HttpResponseMessage response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result;
                // A status other than 200 ends the method without raising an event or
                // reconnecting.
                if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var stream = await response.Content.ReadAsStreamAsync();
                    var reader = new System.IO.StreamReader(stream);
                    string text = "";
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            // Each line is one notification; ReadLine returning null means the
                            // server closed the stream, which ends the loop without reconnecting.
                            while ((text = reader.ReadLine()) != null)
                            {
                                if (!text.Contains("NEGOTIATED"))
                                {
                                    NotificationEventArgs notification = new NotificationEventArgs(text);
                                   
                                    if (NotificationOccured != null)
                                    {
                                        NotificationOccured(null, notification);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A broken read reconnects at once, without the delay used below, and
                            // only if a network interface reports being available; otherwise
                            // listening stops.
                            if (NetworkInterface.GetIsNetworkAvailable())
                            {
                                DoGetRequestLogin(url, userSession);
                            }
                        }
                    });
                }
            }
            catch (Exception)
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    // A stream that cannot be opened is tried again after a pause, not at once,
                    // so a server that refuses connections is not called in an endless loop.
                    await System.Threading.Tasks.Task.Delay(ReconnectDelay);
                    // The restart reuses the same URL, including its seq value, and this instance,
                    // so existing NotificationOccured subscribers keep receiving events.
                    DoGetRequestLogin(url, userSession);
                }
            }

        }
        public string GetResponseBody(System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> responseMessage)
        {
            // Blocks until the request completes; ChatService calls this only after checking that
            // the result is not null.
            var response = responseMessage.Result;
            response.EnsureSuccessStatusCode();
            // The whole body is read into memory synchronously.
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
