using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

/// <summary>
/// Multitenancy as the global settings' flag sets it.
/// </summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    public bool Enabled => globalAppSettings.GetSnapshot().MultitenancyEnabled();
}
