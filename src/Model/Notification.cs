/*
 * Plain holders for users, WhatsApp sectors and requests, plus two Firebase helpers. Fcm sends one
 * push notification synchronously, and Notification turns a message into the field map that
 * Firestore stores.
 */
using Google.Cloud.Firestore;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ValnoLin.Rest;

namespace ValnoLin.Model
{
    class User
    {
        public string code;
        public string name;
        public string phoneNumber;
    }


    class WappSector
    {
        public int id;
        public string description;
        public string token;
    }


    class Request
    {
        public int id;
        public string option;
        public string user;
        public string requestInfo;
        public string date;
        public string text;
    }

    /// <summary>
    /// Sends a push through FCMPushNotification and blocks on the result. Only multicast_id is
    /// kept; a failure status throws with its body.
    /// </summary>
    public class Fcm
    {
        private string idMessage ;
        private string key;
        private string idContent;
        private int typeNotification;
        public string Body { get; }
        public string Title { get; }
        public Fcm(string title, string body, string key, string idContent, int typeNotification)
        {
            this.Title = title;
            this.Body = body;
            this.key = key;
            this.idContent = idContent;
            this.typeNotification = typeNotification;
        }
        public void SendNotification()
        {
            try
            {
                FCMPushNotification fcmNotification = new FCMPushNotification();
                Task<HttpResponseMessage> response = fcmNotification.SendNotificationAsync(Title,
                                                                                                    Body, key);
                // Wait rethrows a failed task wrapped in AggregateException, which the catch
                // passes on to the caller.
                response.Wait();
                if (response.Result.IsSuccessStatusCode)
                {
                    // The reply is read into a generic dictionary, where Newtonsoft gives whole
                    // numbers as long values, so dynamic is used to read them.
                    Dictionary<string, object> fields = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(response.Result.Content.ReadAsStringAsync().Result);
                    foreach (var x in fields)
                    {
                        string key = x.Key;

                        if (key == "multicast_id")
                        {
                            dynamic value = x.Value;
                            this.idMessage = value.ToString();
                        }

                        if (key == "success")
                        {
                            dynamic value = x.Value;
                            if (value == 1)
                            {
                            }
                        }
                    }

                }
                else
                {
                    // A non-success reply's body becomes the HttpRequestException message.
                    string error = response.Result.Content.ReadAsStringAsync().Result;
                    throw new HttpRequestException(error);
                }



            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
       
    }
    public class Notification
    {
        private string title;
        private string body;
        private DateTime date;
        private bool unRead;

        /// <summary>
        /// unRead defaults to true, so a new notification is stored as unread.
        /// </summary>
        public Notification(string title, string body, DateTime date, bool unRead = true)
        {
            this.title = title;
            this.body = body;
            this.date = date;
            this.unRead = unRead;
        }

        public Dictionary<string, object> ToFirebase()
        {
           // Firestore's Timestamp.FromDateTime requires a UTC kind. SpecifyKind relabels the date
           // without converting it, so a local time is stored with its clock value unchanged, as
           // if it were UTC. The keys date, message, title and unRead are the stored field names.
           return new Dictionary<string, object>
            {
                 { "date", Timestamp.FromDateTime(DateTime.SpecifyKind(date, DateTimeKind.Utc)) },
                 { "message", body },
                 { "title", title },
                 { "unRead", unRead }
            };
        }
    }
}
