/*
 * Authenticates requests by bearer token: the token text from the header is encrypted with
 * TripleDesCipher and matched against the stored Token of active, unlocked, undeleted users. On
 * exactly one match it builds a principal with the user's id, username and server-role claims; a
 * missing or non-Bearer header yields no result, so other schemes can still run. A challenge
 * answers 401 with a WWW-Authenticate header.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// A request carrying "Authorization: Bearer &lt;token&gt;" is the unlocked user whose token it is,
/// with its server roles as role claims.
/// </summary>
public class BearerAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Bearer";

    private readonly DbWorker _db;
    private readonly ServerRoleDatabase _serverRoleDatabase;

    public BearerAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, DbWorker db, ServerRoleDatabase serverRoleDatabase)
        : base(options, logger, encoder)
    {
        _db = db;
        _serverRoleDatabase = serverRoleDatabase;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? header = Request.Headers[HeaderNames.Authorization];
        // The prefix match ignores case, so a header starting with "bearer " is accepted too.
        if (header == null || !header.StartsWith(SchemeName + " ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();

        // Skips the scheme name and its space and trims the rest; because the encrypted text is
        // compared, the Token column must hold tokens in that encrypted form.
        var token = TripleDesCipher.Encrypt(header[(SchemeName.Length + 1)..].Trim());
        var users = await _db.ObjectColumnAsync("SELECT * FROM ActiveUsers WHERE Token = @token AND LockSecret IS NULL AND Deleted = 0", new { token }, ServerUser.LoadServerUser, Context.RequestAborted);
        // No match and several matches both fail, so a token shared by two users never
        // authenticates.
        if (users.Length != 1)
            return AuthenticateResult.Fail("Invalid token.");

        var user = users[0];
        // A null Username becomes an empty Name claim.
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, user.Id.ToString()), new(ClaimTypes.Name, user.Username ?? "") };
        // Roles are read on each request, so a role change takes effect at the next request.
        claims.AddRange((await _serverRoleDatabase.GetRolesAsync(user.Id, Context.RequestAborted)).Select(role => new Claim(ClaimTypes.Role, role)));
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName)), SchemeName));
    }

    /// <summary>
    /// Replaces the default challenge; only a status and a header are set, and no body is written.
    /// </summary>
    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status401Unauthorized;
        Response.Headers.Append(HeaderNames.WWWAuthenticate, SchemeName);
        return Task.CompletedTask;
    }
}
