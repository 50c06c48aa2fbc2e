/*
 * Wraps the chat REST endpoints of one box under ConfigManager.DrabeVexDomain and opens the
 * notification stream for a session. The REST methods build a URL and pass it, with an optional
 * JSON body, to GetJsonResponse. GetJsonResponse sends it through the shared static HttpHandler
 * and turns the reply into a typed object or an exception. Login instead hands a URL to
 * HttpHandler.DoGetRequestLogin, which keeps reading notifications in the background. The handler
 * and its proxy settings are static, so each new ChatService replaces them for every instance.
 */
using DRABEVEX.Services.Core.Configuration;
using DRABEVEX.Services.Core.Configurations;
using DRABEVEX.Services.Core.DTO;
using DRABEVEX.Services.Core.Objects;
using DRABEVEX.Services.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace TortaRex
{
    public class ChatService
    {
        private UserSession userSession;        
        /// <summary>
        /// Shared by all instances, and notifications opened by Login are raised on the object held
        /// here; constructing another ChatService swaps it.
        /// </summary>
        public static HttpHandler httpHandler;
        

        public string BoxUrl
        {
            get { return string.Format("https://{0}/webapp/rest/boxes", ConfigManager.DrabeVexDomain); }
        }
        private string LoginUrl
        {
            get { return ConfigManager.LogInUrl; }
        }
        public ChatService(UserSession userSession, ProxySettings proxySettings)
        {
            this.userSession = userSession;
           
            httpHandler = new HttpHandler();
            HttpHandler.proxySettings = proxySettings;
        }
    

        public async System.Threading.Tasks.Task<List<ChatDto>> GetLastChats(string boxId, UserSession userSession, int count)
        {
            // The passed session replaces the stored one, so later calls such as SendChatMessage
            // use it too.
            this.userSession = userSession;
            // Pages are fixed at 20 messages and count is the zero-based page: count 2 gives
            // limit=20&offset=40.
            string url = BoxUrl + "/" + boxId + "/_chat?limit=" + (20).ToString() + "&offset=" + (count * 20).ToString();            
            try
            {
                return await System.Threading.Tasks.Task.Run(() => this.GetJsonResponse<List<ChatDto>>(url, "", "Get"));
            }
            catch (Exception)
            {
            }
            // Any failure, including an HTTP error, ends here, so callers get null rather than an
            // exception.
            return null;
        }

        public ChatDto SendChatMessage(ChatDto dto, string boxID)
        {
            string url = BoxUrl + "/" + boxID + "/_chat";
            string jsonString = Utilities.JsonSerialize(dto);
            try
            {
                return this.GetJsonResponse<ChatDto>(url, jsonString, "Put");
            }
            catch(Exception e)
            {
                // Callers receive a plain Exception carrying only the original message.
                throw new Exception(e.Message);
            }
        }

        public ChatDto GetSingleMessage(string boxId, string msgId)
        {
            string url = BoxUrl + "/" + boxId + "/_chat/" + msgId;
            try
            {
                return this.GetJsonResponse<ChatDto>(url, "", "Get");               

            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        public async System.Threading.Tasks.Task Login()
        {
            string url;
            try
            {
                // seq is a fresh 10-character value on each login; the ID is URL-encoded so
                // reserved characters stay inside the query.
                url = LoginUrl + "?id=" + WebUtility.UrlEncode(userSession.DrabeVexID) + "&seq=" + GenerateRandomString();
                    // DoGetRequestLogin is async void, so this task finishes once that method
                    // first yields, while the stream keeps being read afterwards.
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        httpHandler.DoGetRequestLogin(url, userSession);
                    });
            }
            catch (Exception)
            {
                // What fails here, such as a missing session, fails again on every try, so it is
                // passed on to the caller.
                throw;
            }
        }
    
        #region Private Methods
       
        private string GenerateRandomString()
        {
            const string valid = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            Random random = new Random();
            // Each of the 10 positions draws independently from the 36 characters above, so
            // characters may repeat.
            return new string(Enumerable.Repeat(valid, 10).Select(s => s[random.Next(s.Length)]).ToArray());
        }

        private T GetJsonResponse<T>(string url, string reqBody, string httpMethod = "Post")
        {
            // The body always gets a trailing CRLF. DoPostRequest returns null for any failure,
            // including non-2xx codes, so that case ends in the last throw.
            System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> response = httpHandler.DoPostRequest(url, reqBody + "\r\n", userSession, httpMethod);
            if (response != null && response.Result != null)
            {
                if (response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string responseString = httpHandler.GetResponseBody(response);
                    if (!string.IsNullOrEmpty(responseString))
                    {
                        T result = Utilities.JsonDeserialize<T>(responseString);
                        if (result != null)
                        {
                            return result;
                        }

                        throw new Exception("Got 200 OK, but the payload in json response string is null.");
                    }

                    throw new Exception("Got 200 OK, but there is no response body.");
                }

                // Reached only for a 2xx code other than 200, such as 204, since DoPostRequest
                // turns other codes into null.
                throw new Exception(string.Format("Error! Response Code {0}, description: {1}", (int)response.Result.StatusCode, response.Result.ReasonPhrase));
            }

            throw new Exception("Response object is null");
        }

        #endregion Private Methods
    }

}
