/*
 * Sends text messages and status queries to an HTTP API whose base address comes from the
 * "ServerApi" setting, read through DotEnv. Each public method builds a fresh HttpClient through
 * ApiService carrying the caller's token. It then picks a URL form depending on whether the
 * endpoint equals one fixed gateway address, and returns the raw response without checking its
 * status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ValnoLin.Helper;

namespace ValnoLin.Rest
{
    class WappRest
    {
        public WappRest()
        {

        }

        /// <summary>
        /// Returns a new client on every call, which callers dispose in a using block; the token
        /// travels in the X-API-Key header.
        /// </summary>
        private static HttpClient ApiService(string token)
        {
            return new HttpClient
            {
                BaseAddress = new Uri(endPoint),
                DefaultRequestHeaders =
                {
                    { "accept", "application/json" },
                    { "X-API-Key",  token},
                    { "app", "service-auto" }
                }
            };
        }

        public static async Task<HttpResponseMessage> SendMessageServiceAsync(string phoneNumber, string message, string token)
        {
            // Fields are sent form-url-encoded, with type always fixed to sendText.
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "type", "sendText" },
                { "to", phoneNumber },
                { "content", message },
            });

            // The gateway address takes versioned paths (V1 for sending, V2 for status) appended
            // after a slash; any other endpoint gets a bare path.
            if (endPoint == "https://redirect.gateway.example/redirect")
            {
                using (HttpClient client = ApiService(token))
                {
                    return await client.PostAsync($"{endPoint}/api/V1/sendmessage", content);
                }
            }

            string server = endPoint;
            if (server[server.Length - 1] != '/')
            {
                server += "/";
            }
            using (HttpClient client = ApiService(token))
            {
                return await client.PostAsync($"{server}sendmessage", content);
            }
        }

        public static async Task<HttpResponseMessage> SendStatusServiceAsync(string token)
        {
            if (endPoint == "https://redirect.gateway.example/redirect")
            {
                using (HttpClient client = ApiService(token))
                {
                    return await client.GetAsync($"{endPoint}/api/V2/status");
                }
            }

            string server = endPoint;
            if (server[server.Length - 1] != '/')
            {
                server += "/";
            }
            using (HttpClient client = ApiService(token))
            {
                return await client.GetAsync($"{server}status");
            }
        }

        /// <summary>
        /// Static readonly, so the setting is read once when the class is first used and later
        /// changes are not picked up.
        /// </summary>
        static readonly string endPoint = DotEnv.Read("ServerApi");
    }
}
