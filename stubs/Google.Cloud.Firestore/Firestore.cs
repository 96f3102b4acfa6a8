// Stand-in for Google.Cloud.Firestore (Google's cloud document database; the library is not
// served by the registry here). Only the members ValnoLin calls. SetAsync stores the document on
// this machine as JSON, at {FirestoreFolder}/collection/document/collection/document.json, where
// FirestoreFolder is a setting (an environment variable, or a key in config.env).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Google.Cloud.Firestore
{
    public struct Timestamp
    {
        private readonly DateTime dateTime;

        private Timestamp(DateTime dateTime)
        {
            this.dateTime = dateTime;
        }

        public static Timestamp FromDateTime(DateTime dateTime)
        {
            return new Timestamp(dateTime);
        }

        public override string ToString()
        {
            return dateTime.ToString("o");
        }
    }

    public class FirestoreDb
    {
        private readonly string folder;

        private FirestoreDb(string folder)
        {
            this.folder = folder;
        }

        public static FirestoreDb Create(string projectId)
        {
            return new FirestoreDb(Environment.GetEnvironmentVariable("FirestoreFolder"));
        }

        public CollectionReference Collection(string path)
        {
            return new CollectionReference(Path.Combine(folder, path));
        }
    }

    public class CollectionReference
    {
        private readonly string path;

        internal CollectionReference(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// A new document with a generated 20-character id.
        /// </summary>
        public DocumentReference Document()
        {
            return Document(Guid.NewGuid().ToString("N").Substring(0, 20));
        }

        public DocumentReference Document(string path)
        {
            return new DocumentReference(Path.Combine(this.path, path));
        }
    }

    public class DocumentReference
    {
        private readonly string path;

        internal DocumentReference(string path)
        {
            this.path = path;
        }

        public CollectionReference Collection(string path)
        {
            return new CollectionReference(Path.Combine(this.path, path));
        }

        public Task SetAsync(object documentData)
        {
            Dictionary<string, object> fields = ((IDictionary<string, object>)documentData)
                .ToDictionary(field => field.Key, field => field.Value is Timestamp ? field.Value.ToString() : field.Value);

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path + ".json", JsonConvert.SerializeObject(fields));
            return Task.CompletedTask;
        }
    }
}
