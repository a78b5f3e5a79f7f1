/*
 * Sets fixed keys (ApplyPrimaryKey) and IVs (ApplySecondaryKey) on both ciphers; TripleDesCipher
 * throws until both have been called.
 */
using System;
using System.Linq;

internal static class KeyLoader
{
    internal static void ApplyPrimaryKey()
    {
        string key = "igWjWKAZv0yBvgx788bxTklV";
        // Each char is cast to one byte, keeping only its low eight bits.
        TripleDesCipher.SetKey(key.Select(c => (byte)c).ToArray());
        XmlAesCrypto.SetKey(Convert.FromBase64String("Am6zujRA+5kfdMCozbyNjLXKE7mRYFCelvZHZqTA1v4="));
    }

    internal static void ApplySecondaryKey()
    {
        string iv = "AuxGpmSR";
        TripleDesCipher.SetIv(iv.Select(c => (byte)c).ToArray());
        XmlAesCrypto.SetIv(Convert.FromBase64String("YTawvp/XHMowoc9Kq27lrA=="));
    }
}
