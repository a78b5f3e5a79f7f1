using Oblatix.ManicTime.Shared.System;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: its type and its key in that type.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string? Username { get; }

    UserSourceType Type => Enum.Parse<UserSourceType>(UserType);

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
