using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    /// <summary>
    /// Returns the deployment content stored in the current settings snapshot after passing it
    /// through GlobalAppSettingsUtilities.Assert with true.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        var content = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        GlobalAppSettingsUtilities.Assert(content, true);
        return content;
    }

    /// <summary>
    /// Reports Valid, Invalid or Locked for the client account the setup form names. Any exception
    /// is logged and reported as Invalid, so the caller never sees an error response from the check
    /// itself.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    public async Task<object> CheckUser(
        string clientUsername,
        string? clientPassword,
        bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        try
        {
            if (string.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;

            var settings = _globalAppSettings.GetSnapshot();
            // For ManicTime authentication only existence and lock state are checked. The password
            // is never compared here.
            if (settings.AuthenticationType() == "ManicTime")
            {
                var users = await _userDatabase
                    .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
                if (users.Length == 0)
                    return ClientValidStatus.Invalid;
                // A matching user with a LockSecret counts as locked. If only locked users match,
                // the result is Locked rather than Invalid. If more than one unlocked user
                // matches, SingleOrDefault throws and the catch below turns that into Invalid.
                var user = users.SingleOrDefault(a => a.LockSecret == null);
                return user != null
                    ? ClientValidStatus.Valid
                    : ClientValidStatus.Locked;
            }

            // Other authentication types expect exactly one backslash, as in "CORP\jsmith", which
            // splits into domain "CORP" and user "jsmith". "jsmith" alone or "a\b\c" gives a
            // length other than 2 and falls to Invalid.
            var usernameWithDomain = clientUsername.Split('\\');

            switch (usernameWithDomain.Length)
            {
                case 2:
                    // If the admin did not type a new password, the check uses the password saved
                    // in the current deployment content, so it validates what the trackers would
                    // actually be sent.
                    if (!updateClientPassword)
                    {
                        var content = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                        GlobalAppSettingsUtilities.Assert(content, false);
                        clientPassword = content?.Server?.Password;
                    }
                    return CheckWindowsUser(usernameWithDomain[0], usernameWithDomain[1], clientPassword)
                        ? ClientValidStatus.Valid
                        : ClientValidStatus.Invalid;
                default:
                    return ClientValidStatus.Invalid;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    /// <summary>
    /// Validates credentials against the local machine's accounts when the domain part matches the
    /// machine name, and against the domain otherwise. Its own failures, such as an unreachable
    /// domain, are logged and return false.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, string? password)
    {
        var type = domain.EqualsIgnoringCase(Environment.MachineName)
            ? System.DirectoryServices.AccountManagement.ContextType.Machine
            : System.DirectoryServices.AccountManagement.ContextType.Domain;

        try
        {
            using var context = new System.DirectoryServices.AccountManagement.PrincipalContext(type, domain);
            return context.ValidateCredentials(username, password);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking Windows user {user}", username);
            return false;
        }
    }

    /// <summary>
    /// Builds a fresh deployment file from the form, so any section the form leaves empty is absent
    /// from the saved content rather than kept from the previous content. It then stores the file
    /// globally and returns it as a downloadable JSON file.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("")]
    public async Task<object> Post([FromBody] SetupPostViewModel model, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        var deploymentContent = new DeploymentFileDto();

        // A data folder is written only when the "custom" option is chosen and a folder is given.
        // Otherwise Paths stays null and is left out of the JSON.
        if (model.DataFolderOption == "custom")
        {
            if (!string.IsNullOrEmpty(model.DataFolder))
                deploymentContent.Paths = new ClientSettingsPathsDto { DataDir = model.DataFolder };
        }
        
        // The server section exists only when a non-blank URL is given. The URL is stored trimmed,
        // so "  host  " is saved as "host".
        if (!string.IsNullOrEmpty(model.ServerUrl?.Trim()))
        {
            var server = new ClientSettingsServerDto { Url = model.ServerUrl.Trim() };
            // Without SendAsFollowingUser, the server section holds only the URL, with no
            // credentials.
            if (model.SendAsFollowingUser)
            {
                // Get current authentication type from settings
                var settings = _globalAppSettings.GetSnapshot();
                var authenticationType = settings.AuthenticationType();
                
                // For ManicTime authentication, we store the user's token in AccessToken
                if (authenticationType == "ManicTime")
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();
                        // Find the user by username and get their token
                        var users = await _userDatabase.GetAsync(
                            UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", server.Username.ToLower()),
                            CancellationToken.None);
                        // Only an unlocked user's token is stored. If there is no match, or only
                        // locked matches, AccessToken becomes null and the username is saved
                        // without a token.
                        var user = users.SingleOrDefault(a => a.LockSecret == null);
                        server.AccessToken = user?.Token;
                        // Don't store password when using AccessToken
                    }
                }
                else
                {
                    // For Windows/Claims authentication, store username and password
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();
                        if (!string.IsNullOrEmpty(server.Username))
                        {
                            // Any stored password is read from the snapshot before the commit
                            // below overwrites the deployment content. Reordering these steps
                            // would lose it.
                            if (model.UpdateClientPassword)
                            {
                                server.Password = model.ClientPassword;
                            }
                            else
                            {
                                // Use the password from the current snapshot.
                                var content = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                                GlobalAppSettingsUtilities.Assert(content, false);
                                server.Password = content?.Server?.Password;
                            }
                        }
                        else
                        {
                            server.Password = null;
                        }
                    }
                }
            }

            deploymentContent.Server = server;
        }

        GlobalAppSettingsUtilities.Assert(deploymentContent);
        // Sets the _override field to "forbid" on every generated file before it is saved and
        // returned.
        deploymentContent._override = "forbid";

        // The updater is disposed only after CommitAsync completes, so the new content is
        // committed while the updater for the global scope is still held.
        using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.SetDeploymentContent(deploymentContent);
            await updater.CommitAsync(CancellationToken.None);
        }
    
        // The headers make browsers save the response as ManicTimeTrackerSettings.json instead of
        // displaying it.
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
        // The serializer settings shape the downloaded file: null sections such as an absent Paths
        // or Password are omitted, properties are camelCase, and the JSON is indented.
        return Json(deploymentContent, new JsonSerializerSettings {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
    }
}
