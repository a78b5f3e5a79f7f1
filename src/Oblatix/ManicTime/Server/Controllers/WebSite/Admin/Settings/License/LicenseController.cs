/*
 * Admin web API for viewing, validating and assigning the server license. Every action needs an
 * authenticated caller with the EditSettings permission. Get and Check answer a caller without it
 * with an empty result, while Post goes through AssertAuthorized instead. Get reports the license
 * the reader currently finds on the server. Check builds a license from typed credentials without
 * saving it. Post hands the chosen descriptor to the writer.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly LicenseDataProvider _licenseDataProvider;
    private readonly LicenseReader _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// The three license services are taken from the container rather than injected directly, so
    /// each must be registered or construction throws.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        if (!_authorizationTokenAccessor.Token!.IsAuthorized(Operation.EditSettings))
        {
            return null;
        }

        var serverLicense = _licenseReader.GetLicenseStatus();
        if (serverLicense == null)
        {
            return null;
        }

        // A descriptor whose Kind2 is default is reported as a trial, with only the quantity
        // filled in.
        if (serverLicense.Descriptor.Kind2 == default)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = serverLicense.CheckData.MaxCount
            };
        }
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = serverLicense.Descriptor.First,
            LicenseKey = serverLicense.Descriptor.Second,
            FreeUpgradeExpirationDate = serverLicense.CheckData.ReferenceDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = serverLicense.CheckData.MaxCount,
            LicenseKeyHash = serverLicense.CheckData.Label
        };
    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (!_authorizationTokenAccessor.Token!.IsAuthorized(Operation.EditSettings))
        {
            return LicenseCheckResult.Null;
        }

        try
        {
            // Surrounding whitespace is trimmed from both inputs, and null inputs stay null.
            var result = _licenseDataProvider.CreateLicenseFromCredentials(licenseName?.Trim(), licenseKey?.Trim());
            // A null license is reported the same way as the SHA1 exception caught below.
            if (result is null)
            {
                return LicenseCheckResult.SHA1NotSupported;
            }
            if (!result.IsEnabled)
            {
                return LicenseCheckResult.Expired;
            }

            // Success carries no error message. Any exception other than the SHA1 one reaches the
            // caller.
            return new LicenseCheckResult(null, result.ReferenceDate?.ToDateTime(TimeOnly.MinValue), result.MaxCount);
        }
        catch (SHA1EncryptionNotSupportedException)
        {
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token!.AssertAuthorized(Operation.EditSettings);

        LicenseDescriptor serverLicense;
        // Any other license type, including null, returns without changing the assigned license.
        switch (viewModel.LicenseType)
        {
            case "license":
                serverLicense = LicenseDescriptor.Create(viewModel.LicenseName!, viewModel.LicenseKey!);
                break;
            case "trial":
                serverLicense = LicenseDescriptor.Empty;
                break;
            default:
                return;
        }

        await _licenseWriter.AssignLicenseToServerAsync(serverLicense, cancellationToken).ConfigureAwait(false);
    }
}
