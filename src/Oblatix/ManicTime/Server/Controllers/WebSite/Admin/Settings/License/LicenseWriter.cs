/*
 * Writes the server's licence into the global client settings through a global-scope updater: it
 * reads the ClientSettings entry, sets Licensing.License, writes the entry back and commits.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

/// <summary>
/// Stores the server's licence in the global client settings, in the form TagPair.Parse reads.
/// </summary>
internal class LicenseWriter
{
    private readonly GlobalAppSettings _globalAppSettings;

    public LicenseWriter(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public async Task AssignLicenseToServerAsync(TagPair descriptor, CancellationToken cancellationToken)
    {
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        // A server with no stored client settings starts from an empty DTO, and the next line
        // fills a missing Licensing section, so the License assignment cannot meet null.
        var clientSettings = updater.Get<ClientSettingsDto>(GlobalAppSettingsKeys.ClientSettings) ?? new ClientSettingsDto();
        clientSettings.Licensing ??= new ClientSettingsLicensingDto();
        // With None a fixed resource text is stored instead of the pair; otherwise First and
        // Second are joined by a resource separator.
        clientSettings.Licensing.License = descriptor.Kind2 == LicenseType.None
            ? TextResources.vty(31518)
            : descriptor.First + TextResources.vty(31512) + descriptor.Second;
        updater.Set(GlobalAppSettingsKeys.ClientSettings, clientSettings);
        // The change is committed before the using declaration disposes the updater.
        await updater.CommitAsync(cancellationToken);
    }
}
