namespace Oblatix.ManicTime.Server;

/// <summary>
/// The licence the user rules read.
/// </summary>
internal class ServerLicenses(LicenseStatusProvider licenseStatusProvider)
{
    /// <summary>
    /// The current licence status as a ProductLicense; one seat where no status can be read.
    /// </summary>
    public ProductLicense LicenseFile
    {
        get
        {
            var status = licenseStatusProvider.GetLicenseStatus();
            return new ProductLicense(status?.Descriptor.Second ?? "", status?.CheckData.MaxCount ?? 1, status?.Descriptor.First ?? "");
        }
    }
}
