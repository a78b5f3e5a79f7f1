namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Where settings are kept: the global scope, or one of a kind such as ("User", "12").
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public static SettingsScope Global { get; } = new("Global", "");

    public string Key => Type + ":" + Id;
}
