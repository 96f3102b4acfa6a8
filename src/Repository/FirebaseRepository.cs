using Google.Cloud.Firestore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace ValnoLin.Repository
{
    public class FirebaseRepository
    {
        private Stream stream;
        private string credential;

        public FirebaseRepository()
        {
            // The credential JSON is embedded as a manifest resource; a missing resource leaves
            // the stream null and fails later when it is read.
            stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValnoLin.7edch-171a3b1359.json");
        }
       

         private static string projectId = "your-firebase-project-id";
        

        /// <summary>
        /// Writes one notification document under {phone}/{cnpj digits}/notifications with a
        /// generated id. If the phone does not normalize to 14 characters, nothing is written.
        /// </summary>
        public async Task AddDataAsync(string phoneNumber, string cnpj, Dictionary<string, object> data)
        {
            // Temporary credential file, new for each call and readable by this user alone; it is
            // deleted in both the catch and the finally. A local, so calls on one instance that
            // overlap each delete their own file.
            string path = Path.GetTempFileName();
            try
            {
                // Disposing the reader also disposes the stream, so the credential is read once and
                // kept for the next calls.
                if (credential == null)
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        credential = streamReader.ReadToEnd();
                    }
                }

                using (FileStream fs = File.Create(path))
                {
                    // UTF8Encoding(true) does not write a byte order mark through GetBytes; only
                    // the credential text is written.
                    byte[] info = new UTF8Encoding(true).GetBytes(credential);
                    fs.Write(info, 0, info.Length);
                }

                var number = SetPhoneNumber(phoneNumber);
                if(number != null)
                {
                    // Firestore reads the credential path from this variable when the client is
                    // created, so it has to be set before FirestoreDb.Create.
                    Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", path);
                    await FirestoreDb.Create(projectId)
                        .Collection(number)
                        .Document(cnpj.Replace(".", "").Replace("-", "").Replace("/", ""))
                        .Collection("notifications")
                        .Document()
                        .SetAsync(data);
                }
               
              
            }
            catch(Exception ex)
            {
                File.Delete(path);
                throw ex;
            }
        
            finally
            {
                File.Delete(path);     
            }

          
            
        } 

        /// <summary>
        /// Normalizes to "+55" plus 11 digits, or returns null. Example: "(11) 9876-5432" becomes
        /// "1198765432", then "11998765432", then "+5511998765432".
        /// </summary>
        private string SetPhoneNumber(string phoneNumber)
        {
            string phoneResult = phoneNumber.Trim();
            phoneResult = phoneResult
                .Replace("(", "")
                .Replace(")", "")
                .Replace("-", "")
                .Replace(".", "")
                .Replace(" ", "")
                .Replace("+", "");


            // A leading trunk zero is dropped, e.g. "011..." becomes "11...".
            if (phoneResult.StartsWith("0"))
            {
                phoneResult = phoneResult.Substring(1);
            }

            // Nine digits or fewer cannot carry an area code plus a subscriber number.
            if (phoneResult.Length <= 9)
            {
                return null;
            }

            // Only 12 or 13 digits carry the country prefix, so an area code 55 number without it
            // is not taken as having it.
            if (phoneResult.StartsWith("55") && phoneResult.Length > 11)
            {
                if (phoneResult.Length == 12)
                {
                    // 55 + area code + 8 digits: the mobile 9 goes after the 2-digit area code, at
                    // index 4.
                    phoneResult = phoneResult.Insert(4, "9");
                }

                phoneResult = phoneResult.Insert(0, "+");
            }
            else
            {

                if (phoneResult.Length == 10)
                {
                    phoneResult = phoneResult.Insert(2, "9");
                }

                // The local number gets the country code here, so a 10-digit input with the 9
                // inserted ends up as 14 characters.
                phoneResult = phoneResult.Insert(0, "+55");
            }
            Console.WriteLine(phoneResult);
            // Only 55 + 2-digit area code + 9-digit mobile with "+" passes; anything else returns
            // null.
            if (phoneResult.Length == 14)
            {
                return phoneResult;
            }

            return null;

        }

    }
}
