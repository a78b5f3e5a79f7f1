/*
 * Encrypts and decrypts strings with TripleDES, using a key and IV given earlier through SetKey
 * and SetIv; plaintext is UTF-8 and ciphertext is Base64. The key and IV are held in static
 * delegates shared by all callers, so each call uses whatever was set last.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]> _keyProvider;
    private static Func<byte[]> _ivProvider;

    internal static void SetKey(byte[] key)
    {
        // The lambda captures the caller's array reference, so later changes to that array affect
        // later calls.
        _keyProvider = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _ivProvider = () => iv;
    }

    internal static string Encrypt(string text)
    {
        EnsureKeysSet();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform encryptor = tripleDes.CreateEncryptor(_keyProvider(), _ivProvider()))
        {
            byte[] input = Encoding.UTF8.GetBytes(text);
            // TransformFinalBlock processes the whole input in one call and applies the
            // algorithm's default padding.
            byte[] output = encryptor.TransformFinalBlock(input, 0, input.Length);
            return Convert.ToBase64String(output);
        }
    }

    internal static string Decrypt(string text)
    {
        EnsureKeysSet();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform decryptor = tripleDes.CreateDecryptor(_keyProvider(), _ivProvider()))
        {
            byte[] input = Convert.FromBase64String(text);
            byte[] output = decryptor.TransformFinalBlock(input, 0, input.Length);
            return Encoding.UTF8.GetString(output);
        }
    }

    private static void EnsureKeysSet()
    {
        if (_keyProvider == null || _ivProvider == null)
        {
            throw new InvalidOperationException("Key and IV must be set before use.");
        }
    }
}
