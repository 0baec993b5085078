/*
 * Static helpers that turn strings into hex digests, or into Base64 ciphertext and back.
 * HashPassword and MD5 encode the text to bytes, hash it, and write each hash byte as two
 * lowercase hex digits. Encrypt/Decrypt and EncryptAES256/DecryptAES256 form two pairs: text is
 * UTF-8 encoded, run through a Rijndael transform with PKCS7 padding, and carried as Base64.
 * Output from one member of a pair decrypts only with the same key, plus the same IV for the CBC
 * pair.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Aldevel.WebAPI.Cmd
{
    /// <summary>
    /// Utility for hashing and symmetric encryption.
    /// </summary>
    public static class Aes256Services
    {

        public static string HashPassword(string Password)
        {
            string salt = "<PASSWORD_SALT>";
            // The fixed salt goes after the password, so the same password always gives the same
            // hash.
            string pass = Password + salt;

            var sha1 = new SHA1CryptoServiceProvider();
            // Encoding.Default, not UTF-8, produces these bytes; changing it would change the hash
            // of any non-ASCII password.
            var text = Encoding.Default.GetBytes(pass);
            var hash = sha1.ComputeHash(text);

            var sb = new StringBuilder();
            // SHA-1 gives 20 bytes, so the result is 40 hex characters; "x2" keeps the leading
            // zero, e.g. byte 0x0A becomes "0a".
            for (var i = 0; i < hash.Length; ++i)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        public static string MD5(string Value)
        {
            // Only the empty string is short-circuited, returning "" rather than the digest of
            // zero bytes.
            if (Value == "") return "";
            var md5 = new MD5CryptoServiceProvider();
            var bytes = Encoding.UTF8.GetBytes(Value);
            var hash = md5.ComputeHash(bytes);

            md5.Clear();

            var sb = new StringBuilder();
            foreach (byte b in hash)
            {
                // MD5 gives 16 bytes, so the result is always 32 lowercase hex characters.
                sb.Append(b.ToString("x2").ToLower());
            }

            return sb.ToString();
        }
        
        /// <summary>
        /// Function to generate Encryption, transform clear data into Encrypted data
        /// </summary>
        /// <param name="strKey"> Symmetric Key </param> 
        /// <param name="strData"> Clear Data </param> 
        public static string Encrypt(string strKey, string strData)
        {
            Byte[] toEncryptedArray = Encoding.UTF8.GetBytes(strData);
            // Key bytes come straight from the UTF-8 key text, so the key must encode to 16, 24 or
            // 32 bytes, or setting Key throws.
            Byte[] keyArray = Encoding.UTF8.GetBytes(strKey);

            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            // ECB uses no IV, so the same plaintext and key always give the same Base64 output.
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;

            var CryptoTransform = rDel.CreateEncryptor();
            // PKCS7 pads to whole 16-byte blocks; e.g. 5 bytes of text become one 16-byte block,
            // which is 24 Base64 characters.
            Byte[] result = CryptoTransform.TransformFinalBlock(toEncryptedArray, 0, toEncryptedArray.Length);

            return Convert.ToBase64String(result, 0, result.Length);
        }
        /// <summary>
        /// Transform Encrypted data into plain text.
        /// </summary>
        /// <param name="toDecrypt"> Encrypted data </param>
        /// <param name="key"> Symmetric Key </param>
        public static string Decrypt(string toDecrypt, string key)
        {
            byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] toEncryptArray = Convert.FromBase64String(toDecrypt);
            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.Mode = CipherMode.ECB;
            rDel.Padding = PaddingMode.PKCS7;

            var CryptoTransform = rDel.CreateDecryptor();
            // The key, mode and padding must match Encrypt; a wrong key usually surfaces as a
            // padding exception here.
            byte[] resultArray = CryptoTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return System.Text.Encoding.UTF8.GetString(resultArray);
        }
        /// <summary>
        /// Function to generate Encryption by AES256 encryption
        /// </summary>
        public static string EncryptAES256(string source, string key, string iv)
        {
            var sourceBytes = System.Text.UTF8Encoding.UTF8.GetBytes(source);
            var aes256 = new RijndaelManaged();
            aes256.Key = System.Text.UTF8Encoding.UTF8.GetBytes(key);
            // The IV text must encode to 16 bytes, and DecryptAES256 needs the same IV.
            aes256.IV = System.Text.UTF8Encoding.UTF8.GetBytes(iv);
            aes256.Mode = CipherMode.CBC;
            aes256.Padding = PaddingMode.PKCS7;
            var encryptor = aes256.CreateEncryptor();
            return Convert.ToBase64String(encryptor.TransformFinalBlock(sourceBytes, 0, sourceBytes.Length));
        }
        /// <summary>
        /// Function to generate Decryption by AES256 encryption
        /// </summary>
        public static string DecryptAES256(string encryptData, string key, string iv)
        {
            var encryptBytes = Convert.FromBase64String(encryptData);
            var aes256 = new RijndaelManaged();
            aes256.Key = System.Text.UTF8Encoding.UTF8.GetBytes(key);
            aes256.IV = System.Text.UTF8Encoding.UTF8.GetBytes(iv);
            aes256.Mode = CipherMode.CBC;
            aes256.Padding = PaddingMode.PKCS7;
            var decryptor = aes256.CreateDecryptor();
            return System.Text.UTF8Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encryptBytes, 0, encryptBytes.Length));
        }
        /// <summary>
        /// Public, static and not readonly, so any caller can read or replace it.
        /// </summary>
        public static string keyForReturnCode = "<RETURN_CODE_KEY>";
    }
}
