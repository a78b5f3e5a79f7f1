namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// One row of TimelineGroups: a timeline of one owner, of one schema, on one device.
/// </summary>
public record Timeline(string TimelineKey, int OwnerId, TimelineSchema Schema, string? DeviceName)
{
    public string UserKey => OwnerId.ToString();

    public string GetDeviceDisplayName() => string.IsNullOrEmpty(DeviceName) ? "(unknown device)" : DeviceName;
}

public record TimelineSchema(TimelineType Type);

public record TimelineType(string Name);
