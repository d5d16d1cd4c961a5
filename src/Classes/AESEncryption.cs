/*
 * Decrypts text that holds ciphertext as dash-separated decimal byte values. It uses AES with a
 * key made from the ASCII bytes of a string and an IV built from that key; Decryption parses the
 * text and DecryptStringFromBytes_Aes runs the decryptor.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;

namespace AutoUpdate.Classes
{
    public class AESEncryption
    {
        private byte[] Key;
        private byte[] IV;

        public AESEncryption(string EncryptionKey32Char)
        {
            // The string must give 16, 24 or 32 ASCII bytes, or setting aesAlg.Key throws; fewer
            // than 16 also breaks the IV loop.
            Key = Encoding.ASCII.GetBytes(EncryptionKey32Char);
            IV = new byte[16];
            // The IV is the first 16 key bytes reversed: IV[0] = Key[15] and IV[15] = Key[0].
            for (int i = 0; i < 16; i++) IV[i] = Key[15 - i];
        }
        public string Decryption(string cipherText)
        {
            // A null or empty input yields "", so an absent ini line decrypts to an empty string
            // instead of throwing.
            if (string.IsNullOrEmpty(cipherText)) return "";
            // "12-250-7" becomes {12, 250, 7}; a part above 255 or one that is not a number makes
            // byte.Parse throw.
            byte[] bytes = cipherText.Split('-').Select(byte.Parse).ToArray();
            return DecryptStringFromBytes_Aes(bytes);
        }
        private string DecryptStringFromBytes_Aes(byte[] cipherText)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    return srDecrypt.ReadToEnd();
            }
        }

    }
}
