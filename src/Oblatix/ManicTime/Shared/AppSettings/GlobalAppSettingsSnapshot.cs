/*
 * Wraps setting values that were already read, keyed by root key, and deserializes each JSON value
 * with Newtonsoft only when asked; nothing goes back to the database. A missing key yields the
 * type's default, which some getters replace with their own fallback.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings as they were read; each root key holds one JSON value.
/// </summary>
public class GlobalAppSettingsSnapshot
{
    private readonly IReadOnlyDictionary<string, string> _values;

    public GlobalAppSettingsSnapshot(IReadOnlyDictionary<string, string> values)
    {
        _values = values;
    }

    /// <summary>
    /// A missing key gives default(T), such as null for a string or false for a bool, so a missing
    /// Multitenancy key reads as off.
    /// </summary>
    public T? Get<T>(string rootKey) => _values.TryGetValue(rootKey, out var value) ? JsonConvert.DeserializeObject<T>(value) : default;

    /// <summary>
    /// A stored JSON null also falls back to ManicTime, because deserializing it yields null.
    /// </summary>
    public string AuthenticationType() => Get<string>(GlobalAppSettingsKeys.AuthenticationType) ?? "ManicTime";

    public bool MultitenancyEnabled() => Get<bool>(GlobalAppSettingsKeys.Multitenancy);

    public DeploymentFileDto? GetDeploymentContent() => Get<DeploymentFileDto>(GlobalAppSettingsKeys.Deployment);

    /// <summary>
    /// The raw JSON is passed on unparsed; a missing key gives Json null.
    /// </summary>
    public ClientSettingsContent GetClientSettings() => new(_values.GetValueOrDefault(GlobalAppSettingsKeys.ClientSettings));
}

/// <summary>
/// The client settings' JSON text, or null when none is stored.
/// </summary>
public record ClientSettingsContent(string? Json);

public static class GlobalAppSettingsKeys
{
    public const string AuthenticationType = "AuthenticationType";
    public const string Multitenancy = "Multitenancy";
    public const string Deployment = "Deployment";
    public const string ClientSettings = "ClientSettings";
    public const string WorkTimeCustomWorkTime = "WorkTimeCustomWorkTime";
    public const string FirebaseEnabled = "FirebaseEnabled";
}
