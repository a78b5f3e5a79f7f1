/*
 * End-to-end tests over HTTP for the licence and setup endpoints, with administrators, plain users
 * and anonymous callers. Every test in the class shares one ServerFactory and therefore one
 * database. EnsureUsersAsync seeds the two users once, so the tests can run in any order. The
 * licence-status test builds a server of its own, because it stores licences that would otherwise
 * leak into the shared one.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class LicenseAndSetupTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;
    private readonly HttpClient _admin;

    public LicenseAndSetupTests(ServerFactory server)
    {
        _server = server;
        // The client only carries the token. Each test calls EnsureUsersAsync before its first
        // request, so the token's user exists by then.
        _admin = server.ClientWithToken("token-admin");
    }

    private async Task EnsureUsersAsync()
    {
        // xUnit makes a new test class instance for each test but keeps one fixture. Seeding only
        // into an empty store keeps the users from being added twice.
        if ((await _server.Get<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Length == 0)
        {
            await _server.AddUserAsync("Admin", "pass", "token-admin", administrator: true);
            await _server.AddUserAsync("Plain", "pass", "token-plain");
        }
    }

    private static async Task<JToken?> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // An empty body, such as a 204 answer, gives null rather than a parse error.
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    [Fact]
    public async Task License_IsAssignedAndRead_ByAnAdministrator()
    {
        await EnsureUsersAsync();
        // This is the only test that stores a licence on the shared server, so none is stored when
        // it starts.
        Assert.Equal(HttpStatusCode.NoContent, (await _admin.GetAsync("/ui-api/license")).StatusCode);

        (await _admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        var trial = await ReadAsync(await _admin.GetAsync("/ui-api/license"));
        Assert.Equal("trial", (string?)trial!["licenseType"]);
        // A trial licence reports the fixed trial seat count as its quantity.
        Assert.Equal(LicenseInfo.TrialSeatCount, (int?)trial["quantity"]);

        (await _admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "license", licenseName = " Firm ", licenseKey = "KEY-1" })).EnsureSuccessStatusCode();
        (await _admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "other" })).EnsureSuccessStatusCode();
        var license = await ReadAsync(await _admin.GetAsync("/ui-api/license"));
        Assert.Equal("license", (string?)license!["licenseType"]);
        // The name is stored trimmed, so " Firm " comes back as "Firm".
        Assert.Equal("Firm", (string?)license["licenseName"]);
        Assert.Equal("KEY-1", (string?)license["licenseKey"]);
        Assert.Null((int?)license["quantity"]);

        var check = await ReadAsync(await _admin.GetAsync("/ui-api/license/check?licenseName=Firm&licenseKey=KEY-1"));
        // Checking the stored name and key answers "Expired" in errorMessage.
        Assert.Equal("Expired", (string?)check!["errorMessage"]);
    }

    [Fact]
    public async Task License_RefusesOthers_AndAsksForATokenWithoutOne()
    {
        await EnsureUsersAsync();
        var plain = _server.ClientWithToken("token-plain");
        // A user who is not an administrator gets 204 from the licence read.
        Assert.Equal(HttpStatusCode.NoContent, (await plain.GetAsync("/ui-api/license")).StatusCode);
        var check = await ReadAsync(await plain.GetAsync("/ui-api/license/check?licenseName=a&licenseKey=b"));
        // For a plain user the check still answers with an object, but every property in it is
        // null.
        Assert.All(((JObject)check!).Properties(), property => Assert.Equal(JTokenType.Null, property.Value.Type));
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).StatusCode);

        var anonymous = await _server.CreateClient().GetAsync("/ui-api/license");
        // A request with no token gets 401 with a Bearer challenge. Its body links to the absolute
        // token URL on the test host.
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal("Bearer", anonymous.Headers.WwwAuthenticate.Single().Scheme);
        var link = (await ReadAsync(anonymous))!["links"]!.Single();
        Assert.Equal("manictime/token", (string?)link["rel"]);
        Assert.Equal("http://localhost/api/token", (string?)link["href"]);

        // One header line naming two of the formatter's media types, as a browser sends it.
        var twoTypes = await _server.Server.SendAsync(context => { context.Request.Path = "/ui-api/license"; context.Request.Headers.Accept = "application/json, text/json"; });
        // The combined Accept header still gets the 401 and the token link as JSON.
        Assert.Equal(StatusCodes.Status401Unauthorized, twoTypes.Response.StatusCode);
        Assert.Equal("manictime/token", (string?)JToken.Parse(await new StreamReader(twoTypes.Response.Body).ReadToEndAsync())["links"]![0]!["rel"]);
    }

    [Fact]
    public async Task Setup_WritesTheTrackerSettingsFile_AndChecksClientUsers()
    {
        await EnsureUsersAsync();
        // Before any setup has been posted, reading it gives 204.
        Assert.Equal(HttpStatusCode.NoContent, (await _admin.GetAsync("/ui-api/setup")).StatusCode);

        var post = await _admin.PostAsJsonAsync("/ui-api/setup", new { serverUrl = " http://server:8080 ", sendAsFollowingUser = true, clientUsername = "Plain", dataFolderOption = "custom", dataFolder = "/data/mt" });
        // The answer is a settings file offered as a download, and the spaces are trimmed from the
        // server URL.
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", post.Content.Headers.ContentDisposition!.ToString());
        var file = await ReadAsync(post);
        // AddUserAsync stores the key in lower case, so the client user is found under "plain".
        var stored = (await _server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", "plain"), CancellationToken.None)).Single();
        Assert.Equal(stored.Token, (string?)file!["server"]!["accessToken"]);
        Assert.Equal("http://server:8080", (string?)file["server"]!["url"]);
        Assert.Equal("/data/mt", (string?)file["paths"]!["dataDir"]);
        Assert.Equal("forbid", (string?)file["_override"]);
        // Reading setup afterwards returns what was last posted.
        Assert.Equal("/data/mt", (string?)(await ReadAsync(await _admin.GetAsync("/ui-api/setup")))!["paths"]!["dataDir"]);

        await _server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "locked", "Locked", null, "secret"), CancellationToken.None);
        // The check answers with a single JSON string, and the helper reads it as one.
        async Task<string?> CheckAsync(string name) => (string?)await ReadAsync(await _admin.GetAsync("/ui-api/setup/checkUser?clientUsername=" + name));
        Assert.Equal("Valid", await CheckAsync("Plain"));
        // This user was created with an extra "secret" argument to CreateNew, and it is reported
        // as Locked.
        Assert.Equal("Locked", await CheckAsync("Locked"));
        Assert.Equal("Invalid", await CheckAsync("nobody"));
        // Both an unknown name and an empty name count as Invalid.
        Assert.Equal("Invalid", await CheckAsync(""));
        // Only administrators may check client users.
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.ClientWithToken("token-plain").GetAsync("/ui-api/setup/checkUser?clientUsername=Plain")).StatusCode);
    }

    /// <summary>
    /// A checker that answers null for any licence.
    /// </summary>
    private class UnreadableChecker : ILicenseChecker
    {
        public ReportOptions? GetLicenseInfo(string? licenseName, string? licenseKey) => null;
    }

    [Fact]
    public async Task LicenseStatus_FollowsTheStoredLicence()
    {
        // It is disposed when the test ends, and its temporary database belongs to this test
        // alone.
        using var server = new ServerFactory();
        var reader = server.Get<LicenseStatusProvider>();
        // With no licence stored, there is no status at all.
        Assert.Null(reader.GetLicenseStatus());

        var writer = server.Get<Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.LicenseWriter>();
        await writer.AssignLicenseToServerAsync(TagPair.Empty, CancellationToken.None);
        // The Empty pair maps to the shared Unlicensed instance itself.
        Assert.Same(LicenseInfo.Unlicensed, reader.GetLicenseStatus());

        await writer.AssignLicenseToServerAsync(TagPair.Create("Firm", "key"), CancellationToken.None);
        // The status holds the stored pair together with the checker's answer, here not enabled,
        // with no date and no seats.
        Assert.Equal(new LicenseInfo(TagPair.Create("Firm", "key"), new ReportOptions(false, null, null, null!)), reader.GetLicenseStatus());
        // Even with a licence stored, a checker that answers null makes the whole status null.
        Assert.Null(new LicenseStatusProvider(server.Get<GlobalAppSettings>(), new UnreadableChecker()).GetLicenseStatus());
    }
}
