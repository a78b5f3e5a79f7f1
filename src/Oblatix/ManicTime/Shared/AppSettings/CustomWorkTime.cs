namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A custom work time; one of a single local user names that user.
/// </summary>
public record CustomWorkTime(string Name, bool HasLocalUser, int? LocalUserId);
