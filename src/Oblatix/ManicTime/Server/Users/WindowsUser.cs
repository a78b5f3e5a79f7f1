/*
 * Represents a Windows account as a user source: the security identifier string is the key and the
 * account name is the username. GetUserDetailsAsync asks an optional delegate for a display name
 * by security identifier, bounded by a timeout linked to the caller's token. It returns null when
 * there is no delegate, when the wait is cancelled or times out, or when the name is empty. The
 * operators compare a string with Username ordinally, so case must match.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.System;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    private readonly Func<string, CancellationToken, Task<string?>>? _getDisplayNameBySidAsync;

    public string UserType => "Windows";

    public string UserKey { get; }

    public string Username { get; }

    public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
    {
        UserKey = securityId;
        Username = username;
        _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
    }

    /// <summary>
    /// Null identities and anonymous ones, whose User is null, are rejected; otherwise the SID
    /// string becomes the key and the identity's Name the username.
    /// </summary>
    public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
    {
        if (windowsIdentity == null)
        {
            throw new ArgumentNullException(nameof(windowsIdentity));
        }

        if (windowsIdentity.User == null)
        {
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
        }

        return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
    }

    /// <summary>
    /// True when <paramref name="fullName"/> is the account's full name (DOMAIN\name), as the
    /// directory spells it.
    /// </summary>
    public static bool operator ==(string? fullName, WindowsUser? windowsUser) => windowsUser is not null && string.Equals(fullName, windowsUser.Username, StringComparison.Ordinal);

    /// <summary>
    /// With a null user, == is false, so != is true; for example "DOMAIN\a" != null gives true.
    /// </summary>
    public static bool operator !=(string? fullName, WindowsUser? windowsUser) => !(fullName == windowsUser);

    public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_getDisplayNameBySidAsync == null)
        {
            return null;
        }

        // Unfortunately, domain controller might not be reachable. In that case we time out and just return null (without display name)

        string? displayName;
        using (var timeoutCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // With a 5-second timeout, the token cancels after 5 seconds, or earlier if the
            // caller's token is cancelled first.
            timeoutCancellationTokenSource.CancelAfter(timeout);
            // The wait ends on cancellation even while a blocking lookup still runs.
            try
            {
                displayName = await _getDisplayNameBySidAsync(UserKey, timeoutCancellationTokenSource.Token).WaitAsync(timeoutCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation lands here too, so it yields null instead of an exception,
                // the same as a timeout.
                return null;
            }
        }

        // An empty name counts as no name.
        if (string.IsNullOrEmpty(displayName))
        {
            return null;
        }

        return new UserDetails
        {
            DisplayName = displayName
        };
    }
}
