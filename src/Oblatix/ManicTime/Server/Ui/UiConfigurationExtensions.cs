using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
    /// <summary>
    /// Registers <see cref="UiRequestAuthenticationMiddleware"/> to request pipeline.
    /// </summary>
    public static IApplicationBuilder UseUi(this IApplicationBuilder app)
    {
        // This must run after routing, because the middleware reads route values.
        return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
    }
}
