using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Oblatix.ManicTime.Shared.Ui;

public static class UiRequestJsonOptions
{
    /// <summary>
    /// Web defaults: camelCase names, case-insensitive property matching on reading, and numbers
    /// accepted as strings. The resolver is reflection-based.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { WriteIndented = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver() };

    /// <summary>
    /// Same settings, written without indentation.
    /// </summary>
    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() };
}
