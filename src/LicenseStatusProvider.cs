/*
 * Works out the current license status. It reads the licensing entry from the global client
 * settings and parses it into a TagPair. For a licensed pair, it asks the license checker for
 * remote details and combines both into a LicenseInfo. A null result means the status is unknown,
 * not unlicensed.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusProvider
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILicenseChecker _licenseChecker;

    public LicenseStatusProvider(GlobalAppSettings globalAppSettings, ILicenseChecker licenseChecker)
    {
        _globalAppSettings = globalAppSettings;
        _licenseChecker = licenseChecker;
    }
    
    /// <summary>
    /// Returns null if license details cannot be retrieved (f.e. network error)
    /// </summary>
    public LicenseInfo? GetLicenseStatus()
    {
        var clientSettingsDto = _globalAppSettings
            .GetSnapshotForGlobalScope()
            .GetClientSettings()
            .DeserializeGlobal();

        var clientSettingsLicensingDto = clientSettingsDto?.Licensing;
            
        System.Diagnostics.Trace.Assert(clientSettingsLicensingDto != null);

        var clientSettingsLicense = TagPair.Parse(clientSettingsLicensingDto?.License);
        // A missing or blank stored value parses to null and is reported as unknown.
        if (clientSettingsLicense == null)
            return null;
        if (clientSettingsLicense.Kind2 == LicenseType.None)
            return LicenseInfo.Unlicensed;

        var remoteLicenseInfo = _licenseChecker.GetLicenseInfo(clientSettingsLicense.First, clientSettingsLicense.Second);
        if (remoteLicenseInfo == null)
            return null;

        return new LicenseInfo(clientSettingsLicense, remoteLicenseInfo);
    }
}
