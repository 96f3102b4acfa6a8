using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ValnoLin.Helper;

namespace ValnoLin.Rest
{
    /// <summary>
    /// Posts a push to the FCM legacy HTTP endpoint named by ServerFcm, authorized with the server
    /// key in KeyFcm.
    /// </summary>
    class FCMPushNotification
    {
        public async Task<HttpResponseMessage> SendNotificationAsync(string title, string body, string key)
        {
            var content = new StringContent(JsonConvert.SerializeObject(new
            {
                to = key,
                notification = new { title, body }
            }), Encoding.UTF8, "application/json");

            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "key=" + DotEnv.Read("KeyFcm"));
                return await client.PostAsync(DotEnv.Read("ServerFcm"), content);
            }
        }
    }
}
