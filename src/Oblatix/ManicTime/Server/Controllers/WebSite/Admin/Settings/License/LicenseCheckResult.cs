/*
 * Immutable outcome of a license check: either an error text, or a free-upgrade expiry date and a
 * quantity. Static instances cover the empty result and the fixed error texts.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult(
    string? errorMessage, 
    DateTime? freeUpgradeExpirationDate, 
    int? quantity)
{
    public string? ErrorMessage { get; } = errorMessage;

    public DateTime? FreeUpgradeExpirationDate { get; } = freeUpgradeExpirationDate;

    public int? Quantity { get; } = quantity;

    public static LicenseCheckResult Null = new(null, null, null);

    public static LicenseCheckResult InvalidLicenseKey = new("Invalid", null, null);

    public static LicenseCheckResult Expired = new("Expired", null, null);

    public static LicenseCheckResult SHA1NotSupported = new("SHA1NotSupported", null, null);
}
