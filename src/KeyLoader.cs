using System;
using System.Linq;

internal static class KeyLoader
{
    internal static void ApplyPrimaryKey()
    {
        string key = "<TRIPLE_DES_KEY_PLACEHOLDER>";
        TripleDesCipher.SetKey(key.Select(c => (byte)c).ToArray());
        XmlAesCrypto.SetKey(Convert.FromBase64String("<AES_KEY_BASE64_PLACEHOLDER>"));
    }

    internal static void ApplySecondaryKey()
    {
        string iv = "<TRIPLE_DES_IV_PLACEHOLDER>";
        TripleDesCipher.SetIv(iv.Select(c => (byte)c).ToArray());
        XmlAesCrypto.SetIv(Convert.FromBase64String("<AES_IV_BASE64_PLACEHOLDER>"));
    }
}
