/*
 * Passes the licence name and key straight to the injected ILicenseChecker and answers its
 * ReportOptions unchanged.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

/// <summary>
/// Checks licence credentials with the licence server.
/// </summary>
internal class LicenseDataProvider
{
    private readonly ILicenseChecker _licenseChecker;

    public LicenseDataProvider(ILicenseChecker licenseChecker)
    {
        _licenseChecker = licenseChecker;
    }

    /// <summary>
    /// No check of the inputs happens here; a null result comes from the checker, as when the
    /// licence server cannot be asked.
    /// </summary>
    public ReportOptions? CreateLicenseFromCredentials(string? licenseName, string? licenseKey)
    {
        return _licenseChecker.GetLicenseInfo(licenseName, licenseKey);
    }
}
