namespace Oblatix.ManicTime.Server;

/// <summary>
/// Asks the licence server about a licence; null when it cannot be asked.
/// </summary>
internal interface ILicenseChecker
{
    ReportOptions? GetLicenseInfo(string? licenseName, string? licenseKey);
}
