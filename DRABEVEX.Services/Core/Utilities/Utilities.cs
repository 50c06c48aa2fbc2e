using System;
using System.Text;
using Newtonsoft.Json;

namespace DRABEVEX.Services.Core.Utilities
{
    public static class Utilities
    {
        public static string JsonSerialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T JsonDeserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// The value of an authorization header: the scheme and base64 of "user:password", e.g.
        /// "Basic YW5uOnNlY3JldA==".
        /// </summary>
        public static string GetAuthenticationValue(string scheme, string user, string password)
        {
            return scheme + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }
    }
}
