using System.Security.Cryptography;
using System.Xml;

/// <summary>
/// Reads and writes a record's RSA key pair (as its XML text) and byte arrays (as base64) as the
/// content of one element each.
/// </summary>
internal static class CryptoKeySerializer
{
    public static RSACryptoServiceProvider CreateProvider() => new RSACryptoServiceProvider();

    public static void ReadProvider(RSACryptoServiceProvider provider, XmlReader reader, string elementName)
    {
        provider.FromXmlString(reader.ReadElementString(elementName));
    }

    public static byte[] ReadBytes(XmlReader reader, string elementName)
    {
        return Convert.FromBase64String(reader.ReadElementString(elementName));
    }

    public static void WriteProvider(RSACryptoServiceProvider provider, XmlWriter writer, string elementName, bool includePrivate)
    {
        writer.WriteElementString(elementName, provider.ToXmlString(includePrivate));
    }
}
