/*
 * Provides static DES encryption and decryption for strings and streams, MD5 hashing of byte
 * arrays, files and streams, and hex formatting of bytes. All four DES methods derive the key the
 * same way, from the first eight characters of the key string, and share the IV field. Data
 * encrypted by one overload therefore decrypts with the matching overload only when the key
 * strings agree in those first eight characters. The MD5 string methods pass the digest bytes to
 * ToHexString, which gives uppercase text.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Gallefen.Helper
{
    /// <summary>
    /// 数据转换帮助类。
    /// </summary>
    public class DataHelper
    {
        /// <summary>
        /// Eight-byte initialization vector shared by every DES call. DES needs exactly eight IV
        /// bytes, and changing any of them makes data encrypted earlier decrypt to garbage.
        /// </summary>
        private static byte[] IV = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };

        #region DES加解密方法

        /// <summary>
        /// DES加密。
        /// </summary>
        /// <param name="encryptString"></param>
        /// <param name="encryptKey"></param>
        /// <returns></returns>
        public static string DESEncrypt(string encryptString, string encryptKey)
        {
            try
            {
                // Substring throws ArgumentOutOfRangeException for keys shorter than eight
                // characters. Eight characters always encode to at least eight UTF-8 bytes, and
                // Take(8) trims anything longer, so the key is always exactly the eight bytes DES
                // requires. For example, an eight-letter ASCII key maps one byte per character,
                // while Chinese characters take three bytes each and only the first eight bytes
                // are kept.
                byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8)).Take(8).ToArray();
                byte[] rgbIV = IV;
                byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);

                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);

                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock pads and writes the last block into mStream. Reading mStream
                // before this call would lose up to the final eight bytes.
                cStream.FlushFinalBlock();

                // The ciphertext is binary, so it is Base64-encoded to travel as text, and
                // DESDecrypt reverses this with Convert.FromBase64String.
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch
            {
                // Any exception, including one from a short key, reaches the caller unchanged.
                throw;
            }
        }

        /// <summary>
        /// DES解密。
        /// </summary>
        /// <param name="decryptString"></param>
        /// <param name="decryptKey"></param>
        /// <returns></returns>
        public static string DESDecrypt(string decryptString, string decryptKey)
        {
            try
            {
                byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8)).Take(8).ToArray();
                byte[] rgbIV = IV;
                // Expects the Base64 output of DESEncrypt. Text that is not valid Base64 throws
                // here and ends in the catch block.
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                // Removes the padding and throws when it does not check out, as happens with a
                // wrong key.
                cStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
            catch
            {
                // On any failure, such as bad Base64, a short or wrong key, or bad padding, the
                // input string is returned as it came in, so text that was never encrypted passes
                // through unchanged.
                return decryptString;
            }
        }

        /// <summary>
        /// DES数据流加密。
        /// </summary>
        /// <param name="inStream"></param>
        /// <param name="outStream"></param>
        /// <param name="encryptKey"></param>
        public static void DESEncrypt(Stream inStream, Stream outStream, string encryptKey)
        {
            byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8)).Take(8).ToArray();
            byte[] rgbIV = IV;
            // Ten-kilobyte read buffer; the input length need not be a multiple of it or of the
            // DES block size.
            byte[] buffer = new byte[10240];

            ICryptoTransform transformer = new DESCryptoServiceProvider().CreateEncryptor(rgbKey, rgbIV);
            CryptoStream cs = new CryptoStream(outStream, transformer, CryptoStreamMode.Write);

            int len = 0;

            // Reads until Read returns zero. The last pass writes zero bytes, which the
            // CryptoStream accepts without effect.
            do
            {
                len = inStream.Read(buffer, 0, buffer.Length);
                cs.Write(buffer, 0, len);
            } while (len > 0);

            // Writes the padded last block into outStream. The CryptoStream is not disposed, so
            // outStream stays open after the ciphertext, and both streams remain the caller's to
            // close.
            cs.FlushFinalBlock();
        }

        /// <summary>
        /// DES数据流解密。
        /// </summary>
        /// <param name="inStream"></param>
        /// <param name="outStream"></param>
        /// <param name="decryptKey"></param>
        public static void DESDecrypt(Stream inStream, Stream outStream, string decryptKey)
        {
            byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8)).Take(8).ToArray();
            byte[] rgbIV = IV;
            byte[] buffer = new byte[10240];

            ICryptoTransform transformer = new DESCryptoServiceProvider().CreateDecryptor(rgbKey, rgbIV);
            CryptoStream cs = new CryptoStream(outStream, transformer, CryptoStreamMode.Write);

            int len = 0;
            do
            {
                len = inStream.Read(buffer, 0, buffer.Length);
                cs.Write(buffer, 0, len);
            } while (len > 0);

            // Removes the padding of the last block. A wrong key or truncated input throws here,
            // whereas the string overload returns its input instead.
            cs.FlushFinalBlock();
        }

        #endregion

        #region 文件MD5值校验方法

        /// <summary>
        /// 获取文件的MD5值。
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] GetMD5(byte[] input)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] hashBytes = md5.ComputeHash(input);
            md5.Dispose();
            return hashBytes;
        }

        /// <summary>
        /// 获取文件的MD5值。
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static byte[] GetMD5(string filename)
        {
            // FileMode.Open throws FileNotFoundException for a missing file. The using block
            // closes the file even when hashing throws.
            using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return GetMD5(fileStream);
            }
        }

        /// <summary>
        /// 获取流的MD5值。
        /// </summary>
        /// <param name="inputStream"></param>
        /// <returns></returns>
        public static byte[] GetMD5(Stream inputStream)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            // ComputeHash reads from the stream's current position to its end, so a stream already
            // read to the end hashes as empty input.
            byte[] hashBytes = md5.ComputeHash(inputStream);
            md5.Dispose();
            return hashBytes;
        }

        /// <summary>
        /// 获取文件的MD5值。
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string GetMD5String(byte[] input)
        {
            // The 16-byte digest becomes 32 uppercase hex characters.
            return ToHexString(GetMD5(input), false);
        }

        /// <summary>
        /// 获取文件的MD5值。
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string GetMD5String(string filename)
        {
            return ToHexString(GetMD5(filename), false);
        }

        /// <summary>
        /// 获取流的MD5值。
        /// </summary>
        /// <param name="inputStream"></param>
        /// <returns></returns>
        public static string GetMD5String(Stream inputStream)
        {
            return ToHexString(GetMD5(inputStream), false);
        }

        #endregion

        /// <summary>
        /// 转成HEX字符串。
        /// </summary>
        /// <param name="data"></param>
        /// <param name="isLowerCase"></param>
        /// <returns></returns>
        public static string ToHexString(byte[] data, bool isLowerCase = false){
             
            // Appends two characters per byte. For example, {0x0A, 0xFF} gives 0AFF, or 0aff with
            // isLowerCase set. An empty array returns an empty string, and a null array throws on
            // data.Length.
            string result = "";
            string format = isLowerCase ? "x2" : "X2";
            for (int i = 0; i < data.Length; i++)
            {
                result += data[i].ToString(format);
            }
            return result;
        }

    }
}
