using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// A single shared formatter built from the default UI JSON options.
/// </summary>
public static class UiRequestJsonOutputFormatter
{
    /// <summary>
    /// Json formatter which is used by default
    /// </summary>
    public static readonly SystemTextJsonOutputFormatter Default = new SystemTextJsonOutputFormatter(UiRequestJsonOptions.Default);
}
