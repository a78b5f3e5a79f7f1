/// <summary>
/// License object holding a key, a seat count and a licensee name. The key is exposed through the
/// base LicenseKey override, and Dispose releases nothing.
/// </summary>
internal class ProductLicense : System.ComponentModel.License
{
    private string _licenseKey;
    private int _licenseQty;
    private string _licensee;

    public ProductLicense(string licenseKey, int licenseQty, string licensee)
    {
        _licenseKey = licenseKey;
        _licenseQty = licenseQty;
        _licensee = licensee;
    }

    public override string LicenseKey => _licenseKey;

    public string HolderName => _licensee;

    public int SeatCount => _licenseQty;

    public override void Dispose()
    {
    }
}
