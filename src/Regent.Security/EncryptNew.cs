/*
 * Encrypts UTF-8 text with DES in CBC mode and PKCS7 padding through BouncyCastle and returns
 * Base64. SetKEY and SetVI must both be set before Encode, each 8 bytes for DES. Null text is
 * encrypted as empty, which still yields one padding block, 12 Base64 characters.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace Regent.Security
{
    /// <summary>
    /// DES-CBC 加密（BouncyCastle 的 DES 也接受框架拒绝的弱密钥）
    /// </summary>
    public class EncryptNew
    {
        public byte[] SetKEY { private get; set; }

        public byte[] SetVI { private get; set; }

        /// <summary>
        /// UTF-8 文本的 DES-CBC 密文，Base64
        /// </summary>
        public string Encode(string text)
        {
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new DesEngine()), new Pkcs7Padding());
            cipher.Init(true, new ParametersWithIV(new KeyParameter(SetKEY), SetVI));
            return Convert.ToBase64String(cipher.DoFinal(Encoding.UTF8.GetBytes(text ?? "")));
        }
    }
}
