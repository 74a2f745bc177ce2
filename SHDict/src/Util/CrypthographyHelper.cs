/*
 * Encrypts and decrypts with Rijndael, deriving the key and IV from a password. The string methods
 * turn UTF-16 text into bytes and back, carry the ciphertext as Base64, and delegate to the byte
 * methods. Both byte methods rebuild the key and IV in the same way, so data decrypts correctly
 * with the password used to encrypt it.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace ZALNEZA.TELNORIA.Util
{
    public class CrypthographyHelper
    {
        public static string EncryptString(string stringToEncrypt,
                                           string encryptionPassword)
        {
            // Unicode is UTF-16, two bytes per char: "abc" gives 6 bytes, pads to one 16-byte
            // block, and comes back as 24 Base64 characters.
            byte[] dataToEncrypt = Encoding.Unicode.GetBytes(stringToEncrypt);
            byte[] encryptedData = EncryptData(dataToEncrypt,
                                               encryptionPassword);
            string encryptedString = Convert.ToBase64String(encryptedData);

            return encryptedString;
        }

        public static string DecryptString(string stringToDecrypt,
                                           string encryptionPassword)
        {
            byte[] dataToDecrypt = Convert.FromBase64CharArray(
                                        stringToDecrypt.ToCharArray(),
                                        0, stringToDecrypt.Length);
            byte[] decryptedData = DecryptData(dataToDecrypt,
                                               encryptionPassword);
            // Must match the encoding in EncryptString, or the decrypted bytes read back as
            // different text.
            string decryptedString = Encoding.Unicode.GetString(decryptedData);

            return decryptedString;
        }

        public static byte[] EncryptData(byte[] dataToEncrypt,
                                         string encryptionPassword)
        {
            // The fixed salt lets the same password derive the same key and IV here and in
            // DecryptData.
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(encryptionPassword, new byte[]{0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});
            Rijndael aesAlg = Rijndael.Create();
            // The order matters: the key takes the first 32 derived bytes and the IV the next 16.
            // DecryptData repeats this order to get matching values.
            aesAlg.Key = pdb.GetBytes(32);
            aesAlg.IV = pdb.GetBytes(16);
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                        aesAlg.CreateEncryptor(),CryptoStreamMode.Write);
            cryptoStream.Write(dataToEncrypt, 0, dataToEncrypt.Length);
            // Closing flushes the final padded block into the MemoryStream; ToArray still works
            // after the stream is closed.
            cryptoStream.Close();
            byte[] encryptedData = memoryStream.ToArray();

            return encryptedData;
        }

        public static byte[] DecryptData(byte[] dataToDecrypt,
                                         string encryptionPassword)
        {
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(encryptionPassword, new byte[]{0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});
            Rijndael aesAlg = Rijndael.Create();
            aesAlg.Key = pdb.GetBytes(32);
            aesAlg.IV = pdb.GetBytes(16);
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                        aesAlg.CreateDecryptor(), CryptoStreamMode.Write);
            cryptoStream.Write(dataToDecrypt, 0, dataToDecrypt.Length);
            cryptoStream.Close();
            byte[] decryptedData = memoryStream.ToArray();

            return decryptedData;
        }
    }
}
