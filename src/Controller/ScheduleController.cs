using FirebirdSql.Data.FirebirdClient;
using Google.Cloud.Firestore;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ValnoLin.Controller
{
    class ScheduleController
    {
        public ScheduleController()
        {
        }
    }
}
