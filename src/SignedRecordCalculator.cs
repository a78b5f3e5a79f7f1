using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Fills a record's Key with its provider's signature of Description and Level, and its Checksum
/// with the hash of that signature.
/// </summary>
internal static class SignedRecordCalculator
{
    public static void Calculate(SignedRecord record)
    {
        var data = Encoding.UTF8.GetBytes(record.Description + "\n" + record.Level.ToString(CultureInfo.InvariantCulture));
        var key = record.CryptoProvider.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        record.Key = key;
        record.Checksum = SHA256.HashData(key);
    }
}
