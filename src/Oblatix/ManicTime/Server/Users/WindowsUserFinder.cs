using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.System;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// This is file source user, from physical environment which is our Source
/// </summary>
public class WindowsUserFinder : IWindowsUserFinder
{
    /// <summary>
    /// In windows, users exists in appropriate Active Directory, AD. (except local users, of course).
    /// What user name is, depends on the AD configuration
    /// </summary>
    [SupportedOSPlatform("windows")]
    public WindowsUser? Find(string username)
    {
        // NT User argument has username@domain or Domain\username
        
        var windowsUsername = username.Contains('\\') || username.Contains('@') ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
        // A bare name gets the machine's NetBIOS domain prepended, e.g. "name" becomes
        // "DOMAIN\name". Names with a backslash or @ are used unchanged.
        var ntAccount = new NTAccount(windowsUsername);

        try
        {
            // Translation fails for unknown accounts. Those failures give null instead of reaching
            // the caller.
            var identityReference = ntAccount.Translate(typeof(SecurityIdentifier));
            return FindByIdentityReference(identityReference);
        }
        catch (SystemException) // .NET core do not have specific type for this? According to reference source is is System.Security.Principal.IdentityNotMappedException  
        {
            return null;
        }
    }
    
    [SupportedOSPlatform("windows")]
    public WindowsUser? FindBySecurityId(string securityIdentifier)
    {
        // The constructor throws on a malformed identifier string, and nothing here catches it.
        var identityReference = new SecurityIdentifier(securityIdentifier);
        return FindByIdentityReference(identityReference);
    }

    [SupportedOSPlatform("windows")]
    public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        // The directory lookups block, so they run on a pool thread. The token is only checked
        // before and after each context, not during a lookup.
        return Task.Run(() =>
        {
            try
            {
                // Only needed for Windows (PrincipalContext)

                var contextTypes = new[]
                {
                    ContextType.Machine, // Local user
                    ContextType.Domain // Windows system user
                };

                // Local machine accounts are tried before the domain, and the first non-null
                // display name wins.
                foreach (var contextType in contextTypes)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var displayName = GetDisplayName(securityIdentifier, contextType);

                    cancellationToken.ThrowIfCancellationRequested();


                    if (displayName != null)
                    {
                        return displayName;
                    }
                }
            }
            catch (Exception exception)
            {
                // Any error here, including cancellation raised inside the loop, is logged and
                // gives null.
                ApplicationLog.WriteError(exception);
            }

            return null;
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private string? GetDisplayName(string securityIdentifier, ContextType contextType)
    {
        // Only needed for Windows (PrincipalContext)

        try
        {
            using (var principalContext = new PrincipalContext(contextType))
            {
                // Null when the identifier is unknown in this context, so the caller moves on to
                // the next context.
                using var userPrincipal = UserPrincipal.FindByIdentity(principalContext, securityIdentifier);
                if (userPrincipal != null)
                {
                    return userPrincipal.DisplayName;
                }
            }
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    public Task<WindowsUserName?> FindUserNameAsync(IUserSource source, CancellationToken cancellationToken)
    {
        // The account of the source's security identifier gives domain and user name; the
        // principal found by that identifier gives the other names.
        return Task.Run(() =>
        {
            try
            {
                var account = new SecurityIdentifier(source.UserKey).Translate(typeof(NTAccount)).Value.Split('\\');
                using var principalContext = new PrincipalContext(account[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? ContextType.Machine : ContextType.Domain);
                using var userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.Sid, source.UserKey);
                return new WindowsUserName(account[^1], account.Length > 1 ? account[0] : "", userPrincipal?.GivenName, userPrincipal?.Surname, userPrincipal?.Name);
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
                return null;
            }
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference securityId)
    {
        try
        {
            var account = securityId.Translate(typeof(NTAccount));

            // GetDisplayNameAsync is passed along so the display name is only looked up when
            // details are requested.
            return new WindowsUser(securityId.ToString(), account.Value, GetDisplayNameAsync);
        }
        catch (IdentityNotMappedException)
        {
            // An identifier that cannot be mapped to an account name gives null.
            return null;
        }
    }
}
