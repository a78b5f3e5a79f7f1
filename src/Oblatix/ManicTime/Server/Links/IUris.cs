/*
 * Builds absolute links from the current request: its scheme, host and path base, followed by the
 * configured token path.
 */
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

namespace Oblatix.ManicTime.Server.Links;

public interface IUris
{
    /// <summary>
    /// The absolute URL of the token endpoint on the current request's host.
    /// </summary>
    string Token();
}

public class Uris : IUris
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly RopcgOptions _ropcgOptions;

    public Uris(IHttpContextAccessor httpContextAccessor, IOptions<RopcgOptions> ropcgOptions)
    {
        _httpContextAccessor = httpContextAccessor;
        // The options value is read once, at construction.
        _ropcgOptions = ropcgOptions.Value;
    }

    public string Token()
    {
        // Needs an active request; without an HttpContext the null-forgiving access throws
        // NullReferenceException.
        var request = _httpContextAccessor.HttpContext!.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}{_ropcgOptions.TokenPath}";
    }
}
