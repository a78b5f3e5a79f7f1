/*
 * Stores each data-protection key element as an encrypted blob in its own row and reads them all
 * back decrypted, opening a fresh database connection for every call.
 */
using System.Xml.Linq;
using Dapper;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.DataProtection;

/// <summary>
/// Keeps the data-protection keys in the database, each element encrypted with XmlAesCrypto.
/// </summary>
public class SecureStringXmlRepository : IXmlRepository
{
    private readonly DbWorker _db;

    public SecureStringXmlRepository(DbWorker db)
    {
        _db = db;
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        using var connection = _db.Open();
        // Ordering by Id hands the elements back in the order they were stored.
        return connection.Query<byte[]>("SELECT Xml FROM SecureStringXmlRepository ORDER BY Id").Select(XmlAesCrypto.DecryptXml).ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        using var connection = _db.Open();
        // Each call inserts a new row; friendlyName is stored but never read back by
        // GetAllElements.
        connection.Execute("INSERT INTO SecureStringXmlRepository (FriendlyName, Xml) VALUES (@friendlyName, @xml)", new { friendlyName, xml = XmlAesCrypto.EncryptXml(element) });
    }
}
