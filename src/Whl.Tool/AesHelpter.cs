/*
 * Decodes hex text to bytes and decrypts them with the class's fixed key and IV, returning UTF-8
 * text. The class holds no state, so calls are independent.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Whl.Tool
{
    public class AesHelpter
    {
        // AES-128-CBC，PKCS7 填充；MQ_server_connect 用同样的 key/iv 加密成十六进制
        private const string AesKey = "QualaRix@MQ#Key1";
        private const string AesIv = "QualaRix@MQ#Iv01";

        /// <summary>
        /// 解密十六进制密文，返回 UTF-8 明文
        /// </summary>
        public static string AESDecryptByHex(string hex)
        {
            // Each pair of hex digits becomes one byte, so "0aff" gives 0x0A, 0xFF. An odd
            // trailing digit is ignored, and a non-hex pair throws FormatException.
            byte[] cipher = new byte[hex.Length / 2];
            for (int i = 0; i < cipher.Length; i++)
            {
                cipher[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(AesKey);
                aes.IV = Encoding.UTF8.GetBytes(AesIv);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }
    }
}
