using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Ui;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// The server as the start builds it, on a database of its own.
/// </summary>
public class ServerFactory : WebApplicationFactory<Program>
{
    public string DatabasePath { get; init; } = Path.Combine(Path.GetTempPath(), $"server-tests-{Guid.NewGuid():N}.db");

    public Dictionary<string, string> Settings { get; init; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Database:Path", DatabasePath);
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
        builder.ConfigureServices(services => services.AddControllers().AddApplicationPart(typeof(ServerFactory).Assembly));
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Puts an unlocked user with a password and a token in the store, in role Administrators when asked.
    /// </summary>
    public async Task<ServerUser> AddUserAsync(string username, string password, string token, bool administrator = false)
    {
        var user = await Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", username.ToLower(), username, username + " Display") with
        {
            Password = Get<PasswordHasher>().HashPassword(password),
            Token = TripleDesCipher.Encrypt(token),
        }, CancellationToken.None);
        if (administrator)
            await Get<ServerRoleDatabase>().AddUserToServerRoleAsync(ServerRoleDatabase.Administrators, user.Id, CancellationToken.None);
        return user;
    }

    /// <summary>
    /// A request scope of the server whose signed-in user is <paramref name="user"/>, in the given server roles.
    /// </summary>
    public IServiceScope ScopeAs(ServerUser user, params string[] roles)
    {
        var scope = Services.CreateScope();
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, user.Id.ToString()) };
        claims.AddRange(roles.Select(role => new Claim(ClaimTypes.Role, role)));
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer")),
            RequestServices = scope.ServiceProvider,
        };
        return scope;
    }

    public HttpClient ClientWithToken(string? token)
    {
        var client = CreateClient();
        if (token != null)
            client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }
}

[UiRequest(Access = UiRequestAccess.User)]
public class NeedsUserRequest;

[UiRequest(Access = UiRequestAccess.None)]
public class AnonymousRequest;

/// <summary>
/// Stands for the UI requests endpoint: tells whether the request's user was authenticated.
/// </summary>
public class UiRequestsController : Controller
{
    [AllowAnonymous]
    [HttpPost("ui-requests/{requestName}")]
    public bool Post(string requestName) => User.Identity?.IsAuthenticated == true;
}
