using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web);
}
