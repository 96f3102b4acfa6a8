/*
 * Encrypts and decrypts strings with DES. Text is encoded as UTF-8, pushed through a CryptoStream
 * into a memory buffer and returned as Base64, and Decrypt reverses those steps. publickey is used
 * as the DES key and secretkey as the IV, so both must give 8 bytes in UTF-8 and must match
 * between encrypting and decrypting.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValnoLin.Helper
{
    public class Cryptography
    {
        private static string publickey = "XXXXXXXX";
        private static string secretkey = "YYYYYYYY";
        public static string Encrypt(string textToEncrypt)
        {
            try
            {
                string cifrado = "";

                byte[] secretkeyByte = Encoding.UTF8.GetBytes(secretkey);
                byte[] publickeybyte = Encoding.UTF8.GetBytes(publickey);

                byte[] stringByte = Encoding.UTF8.GetBytes(textToEncrypt);
                using (DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider())
                {
                    MemoryStream objMemoryStream = new MemoryStream();
                    // CreateEncryptor takes the key first and the IV second, so the field roles
                    // are fixed by this argument order.
                    CryptoStream objCryptostream = new CryptoStream(objMemoryStream, cryptoProvider.CreateEncryptor(publickeybyte, secretkeyByte), CryptoStreamMode.Write);
                    objCryptostream.Write(stringByte, 0, stringByte.Length);
                    // FlushFinalBlock writes the padded last block. Without it the buffer would
                    // lack the final bytes and the result would not decrypt.
                    objCryptostream.FlushFinalBlock();
                    cifrado = Convert.ToBase64String(objMemoryStream.ToArray());
                }
                return cifrado;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
        public static string Decrypt(string textToDecrypt)
        {
            try
            {
                string descifrado = "";
                byte[] secretkeyByte = Encoding.UTF8.GetBytes(secretkey);
                byte[] publickeyByte = Encoding.UTF8.GetBytes(publickey);
                MemoryStream objMemoryStream = null;
                // Spaces are turned back into '+' before decoding, so Base64 text whose plus signs
                // became spaces still decodes.
                byte[] inputByteArray = Convert.FromBase64String(textToDecrypt.Replace(" ", "+"));
                using (DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider())
                {

                    objMemoryStream = new MemoryStream();
                    CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, cryptoProvider.CreateDecryptor(publickeyByte, secretkeyByte), CryptoStreamMode.Write);
                    objCryptoStream.Write(inputByteArray, 0, inputByteArray.Length);
                    // Padding is checked and removed here. A wrong key or altered input makes this
                    // throw instead of returning text.
                    objCryptoStream.FlushFinalBlock();
                    // The decrypted bytes are read as UTF-8, matching how Encrypt encoded the
                    // input.
                    descifrado = Encoding.UTF8.GetString(objMemoryStream.ToArray());
                }
                return descifrado;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
    }
}
