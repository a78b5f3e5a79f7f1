/*
 * Encrypts and decrypts XElement trees with AES, using a key and IV held in static delegates.
 * SetKey and SetIv must both be called first. Otherwise EncryptXml and DecryptXml throw
 * InvalidOperationException. The last key and IV set apply to every later call in the process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlAesCrypto
{
    private static Func<byte[]> GetKey;
    private static Func<byte[]> GetIV;

    internal static void SetKey(byte[] key) {
        // The lambda captures the array reference, so later changes to the caller's array change
        // the key in use.
        GetKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        GetIV = () => iv;
    }

    public static byte[] EncryptXml(XElement plainText)
    {
        byte[] encrypted;
        if (GetKey == null || GetIV == null)
        {
            throw new InvalidOperationException("SecureStringDatabase is not initialized");
        }
        using Aes aesAlg = Aes.Create();
        using ICryptoTransform encryptor = aesAlg.CreateEncryptor(GetKey(), GetIV());
        using MemoryStream msEncrypt = new MemoryStream();
        using CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
        // XML is serialized through the encrypting stream. FlushFinalBlock pads and writes the
        // last block before the buffer is copied out.
        plainText.Save(csEncrypt);
        csEncrypt.FlushFinalBlock();
        msEncrypt.Position = 0;
        encrypted = msEncrypt.ToArray();
        return encrypted;
    }

    public static XElement DecryptXml(byte[] cipherText)
    {
        XElement plainText = null;

        if (GetKey == null || GetIV == null)
        {
            throw new InvalidOperationException("SecureStringDatabase is not initialized");
        }

        using Aes aesAlg = Aes.Create();
        using ICryptoTransform decryptor = aesAlg.CreateDecryptor(GetKey(), GetIV());

        using (MemoryStream msDecrypt = new MemoryStream())
        {
            // Decryption also uses a write-mode CryptoStream, so the ciphertext written in lands
            // as plaintext in msDecrypt. FlushFinalBlock removes padding and can throw
            // CryptographicException when the key, the IV or the data do not match.
            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
            {
                csDecrypt.Write(cipherText);
                csDecrypt.FlushFinalBlock();
                // The position is rewound because writing left it at the end, and Load must read
                // from the start.
                msDecrypt.Position = 0;
                plainText = XElement.Load(msDecrypt);
            }
        }

        return plainText;
    }
}
