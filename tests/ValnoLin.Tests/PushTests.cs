/*
 * Checks three pieces behind the notifications: the FCM push body, storing one notification
 * document per phone and company, and the Encrypt/Decrypt round trip. The FCM and Firestore cases
 * check effects on disk. TestEnv.Sent reads the lines the push appended to fcm-outbox.jsonl, and
 * AddDataAsync writes JSON files under the folder that FirestoreDb.Create reads from
 * FirestoreFolder.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValnoLin.Helper;
using ValnoLin.Model;
using ValnoLin.Repository;
using Xunit;

namespace ValnoLin.Tests
{
    public class PushTests
    {
        [Fact]
        public void Fcm_SendsThePushToTheTarget()
        {
            // Only the outbox lines written during this call come back, so exactly one line is
            // expected. Its to and notification fields match the shape FCMPushNotification
            // serializes.
            var sent = TestEnv.Sent("fcm-outbox.jsonl", () => new Fcm("Nova solicitação", "Pedido 7 aberto", "token-aparelho", "7", 1).SendNotification());

            Assert.Equal("token-aparelho", (string)sent.Single()["to"]);
            Assert.Equal("Nova solicitação", (string)sent.Single()["notification"]["title"]);
            Assert.Equal("Pedido 7 aberto", (string)sent.Single()["notification"]["body"]);
        }

        /// <summary>
        /// '(11) 9876-5432' gains country code 55 and a 9 before its eight digits, giving
        /// +5511998765432. The international form reduces to the same text. A number with no area
        /// code maps to null, which means nothing is stored.
        /// </summary>
        [Theory]
        [InlineData("(11) 9876-5432", "+5511998765432")]
        [InlineData("+55 11 99876-5432", "+5511998765432")]
        [InlineData("(55) 99123-4567", "+5555991234567")]
        [InlineData("9876-5432", null)]
        public void AddDataAsync_StoresEachNotificationUnderTheNormalizedPhoneAndCnpj(string phone, string collection)
        {
            string root = Path.Combine(TestEnv.Folder, "firestore", Guid.NewGuid().ToString("N"));
            // A fresh root for each case means the directory checks below see only this case's
            // writes.
            Environment.SetEnvironmentVariable("FirestoreFolder", root);
            DateTime date = new DateTime(2026, 12, 14, 10, 30, 0);

            FirebaseRepository repository = new FirebaseRepository();
            repository.AddDataAsync(phone, "12.345.678/0001-90", new Notification("Cobrança", "Sua fatura vence hoje", date).ToFirebase()).Wait();
            repository.AddDataAsync(phone, "12.345.678/0001-90", new Notification("Cobrança", "Sua fatura vence hoje", date).ToFirebase()).Wait();

            // For the null case the repository must not even create the root folder.
            if (collection == null)
            {
                Assert.False(Directory.Exists(root));
                return;
            }
            // Expected layout is root/phone/CNPJ digits/notifications/<id>.json. The two equal
            // calls still give two files because each parameterless Document() draws a new
            // generated id.
            string[] documents = Directory.GetFiles(Path.Combine(root, collection, "12345678000190", "notifications"));
            Assert.Equal(2, documents.Length);
            JObject document = JObject.Parse(File.ReadAllText(documents[0]));
            Assert.Equal("Cobrança", (string)document["title"]);
            Assert.Equal("Sua fatura vence hoje", (string)document["message"]);
            Assert.True((bool)document["unRead"]);
            Assert.Equal(date, (DateTime)document["date"]);
        }

        [Fact]
        public void Cryptography_DecryptReturnsWhatEncryptHid()
        {
            // The hidden form must differ from the input and decrypt back to it exactly.
            string hidden = Cryptography.Encrypt("Senha do banco: 123");

            Assert.NotEqual("Senha do banco: 123", hidden);
            Assert.Equal("Senha do banco: 123", Cryptography.Decrypt(hidden));
        }
    }
}
