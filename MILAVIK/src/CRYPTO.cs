/*
 * Computes hex digests of strings, and encrypts or decrypts bytes or Base64 text with Rijndael.
 * The key and IV both come from the SHA-256 hex digest of a key string. The hash helpers encode
 * input as UTF-16 and return uppercase hex without separators. HashPassword instead appends a
 * fixed suffix, uses the system default encoding and returns lowercase hex. The AES methods
 * default to CBC with zero padding, and the Base64 wrappers convert between UTF-16 text and bytes
 * around them, so a round trip needs the same key string and mode on both sides.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace MILAVIK
{
    public class CRYPTO
    {
        public static string HashPassword(string Password)
        {
            string secret="PASSWORD_SALT_PLACEHOLDER";
            // The suffix goes after the password, so a given password always yields the same
            // digest, and changing the suffix makes every earlier digest stop matching.
            string data = Password + secret;

           SHA1CryptoServiceProvider SHA1_Provider = new SHA1CryptoServiceProvider();
            // Bytes come from the machine's default encoding rather than UTF-16, so this digest is
            // not the same as SHA1_Encrypt's for the same text.
            byte[] dataToHash = System.Text.Encoding.Default.GetBytes(data);
            byte[] result = SHA1_Provider.ComputeHash(dataToHash);
            string HashPassword = "";
            // "x2" writes two lowercase hex digits per byte, so the 20-byte SHA-1 result becomes
            // 40 characters.
            for (int i = 0; i < result.Length; i++) HashPassword += result[i].ToString("x2");
            return  HashPassword;
        }

        public static string MD5_Encrypt(string phrase)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(Encoding.Unicode.GetBytes(phrase));
            // BitConverter gives uppercase pairs joined by dashes, such as "AB-CD"; removing the
            // dashes leaves 32 characters for the 16-byte MD5 result.
            return BitConverter.ToString(result).Replace("-", string.Empty);
        }

        public static string SHA512_Encrypt(string phrase)
        {
            var sha512 = new SHA512Managed();
            byte[] result = sha512.ComputeHash(Encoding.Unicode.GetBytes(phrase));
            return BitConverter.ToString(result).Replace("-", string.Empty);
        }

        public static string SHA384_Encrypt(string phrase)
        {
            var sha384 = new SHA384Managed();
            byte[] result = sha384.ComputeHash(Encoding.Unicode.GetBytes(phrase));
            return BitConverter.ToString(result).Replace("-", string.Empty);
        }

        public static string SHA256_Encrypt(string phrase)
        {
            var sha256 = new SHA256Managed();
            byte[] result = sha256.ComputeHash(Encoding.Unicode.GetBytes(phrase));
            // 32 bytes become 64 hex characters; the AES methods rely on this length to cut out 48
            // characters of key and IV.
            return BitConverter.ToString(result).Replace("-", string.Empty);
        }

        public static string SHA1_Encrypt(string phrase)
        {
            var sha1 = new SHA1CryptoServiceProvider();
            byte[] result = sha1.ComputeHash(Encoding.Unicode.GetBytes(phrase));
            return BitConverter.ToString(result).Replace("-", string.Empty);
        }

        public static byte[] AES_Encrypt(byte[] plainTextData, string key)
        {
            return AES_Encrypt(plainTextData, key, CipherMode.CBC);
        }

        /// <summary>
        /// Encrypting data.
        /// 
        /// After encrypting data will be saved in bytes type.
        /// 
        /// </summary>
        /// <param name="plainTextData"></param>
        /// <param name="key"></param>
        /// <param name="AES_Mode"></param>
        /// <returns></returns>
        public static byte[] AES_Encrypt(byte[] plainTextData, string key, CipherMode AES_Mode)
        {
            RijndaelManaged aes = new RijndaelManaged();
            string sha256_Key = SHA256_Encrypt(key);

            aes.Mode = AES_Mode;
            // The first 32 hex characters become 32 UTF-8 bytes, one per ASCII digit, giving the
            // 256-bit key.
            aes.Key = System.Text.Encoding.UTF8.GetBytes(sha256_Key.Substring(0, 32));
            // Characters 32 to 47 become the 16-byte IV, so the IV depends only on the key string,
            // and equal plaintexts under one key encrypt alike.
            aes.IV = System.Text.Encoding.UTF8.GetBytes(sha256_Key.Substring(32, 16));
            // Zero padding fills the input to a multiple of 16 bytes, so 20 bytes of input give 32
            // bytes of ciphertext. Decryption leaves those zeros in place.
            aes.Padding = PaddingMode.Zeros;

            ICryptoTransform encryptorTransform = aes.CreateEncryptor();

            byte[] cipherTextData = encryptorTransform.TransformFinalBlock(plainTextData, 0, plainTextData.Length);

            return cipherTextData;

        }



        /// <summary>
        /// Decrypt data in bytes.
        /// 
        /// </summary>
        /// <param name="cipherTextData"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static byte[] AES_Decrypt(byte[] cipherTextData, string key)
        {
            return AES_Decrypt(cipherTextData, key, CipherMode.CBC);
        }

        /// <summary>
        /// Decrypt data in bytes.
        /// 
        /// </summary>
        /// <param name="cipherTextData"></param>
        /// <param name="key"></param>
        /// <param name="AES_Mode"></param>
        /// <returns></returns>
        public static byte[] AES_Decrypt(byte[] cipherTextData, string key, CipherMode AES_Mode)
        {
            RijndaelManaged aes = new RijndaelManaged();
            // Key, IV, mode and padding must be derived exactly as in AES_Encrypt, or the output
            // is garbage or the transform throws.
            string sha256_Key = SHA256_Encrypt(key);

            aes.Mode = AES_Mode;
            aes.Key = System.Text.Encoding.UTF8.GetBytes(sha256_Key.Substring(0, 32));
            aes.IV = System.Text.Encoding.UTF8.GetBytes(sha256_Key.Substring(32, 16));
            aes.Padding = PaddingMode.Zeros;

            try
            {
                ICryptoTransform decryptorTransform = aes.CreateDecryptor();
                byte[] plainTextData = decryptorTransform.TransformFinalBlock(cipherTextData, 0, cipherTextData.Length);
                return plainTextData;
            }
            catch (Exception e)
            {
                Console.Write(e);
                // On failure the exception is written to the console and a single zero byte is
                // returned instead of throwing.
                return new byte[1];
            }
        }

        public static string AES_EncryptBase64(string plainText, string key, CipherMode AES_Mode)
        {
            // UTF-16 uses two bytes per character, so "abc" becomes 6 bytes and is padded to one
            // 16-byte block.
            byte[] plainTextByte = Encoding.Unicode.GetBytes(plainText);
            byte[] cipherTextByte = AES_Encrypt(plainTextByte, key, AES_Mode);

            return Convert.ToBase64String(cipherTextByte);
        }

        public static string AES_DecryptBase64(string cipherText, string key)
        {
            return AES_DecryptBase64(cipherText, key, CipherMode.CBC);
        }


        public static string AES_DecryptBase64(string cipherText, string key, CipherMode AES_Mode)
        {
            try
            {
                // Malformed Base64 throws here and lands in the catch below, which returns an
                // empty string.
                byte[] cipherTextByte = Convert.FromBase64String(cipherText);
                // TrimEnd below also removes NUL characters that really ended the original text,
                // since they can't be told apart from padding.
                byte[] plainTextByte = AES_Decrypt(cipherTextByte, key, AES_Mode);

                // The zero padding is not part of the text
                return Encoding.Unicode.GetString(plainTextByte).TrimEnd('\0');
            }
            catch (Exception e)
            {
                Console.Write(e);
                return "";
            }
        }

    }
}
