/*
 * Tests of the token endpoint, of when UI requests are authenticated, and of settings kept in a
 * user scope, all on one shared ServerFactory. Because the fixture is shared, each test adds users
 * with names of its own. DataProtectionTests opens two servers on one database file in turn, to
 * show that the data-protection keys are stored encrypted and are read back after a restart.
 */
using System.Net;
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SignInTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;

    public SignInTests(ServerFactory server)
    {
        _server = server;
    }

    private async Task<(HttpStatusCode Status, JObject Body)> PostTokenAsync(params (string Key, string Value)[] form)
    {
        // This sends no bearer token. Every answer, errors included, is expected to have a JSON
        // body.
        var response = await _server.CreateClient().PostAsync("/api/token", new FormUrlEncodedContent(form.Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value))));
        return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task TokenEndpoint_AnswersPasswordGrants()
    {
        await _server.AddUserAsync("Ann", "pass-1", "token-ann");
        var locked = await _server.AddUserAsync("Bob", "pass-2", "token-bob");
        // Saving Bob with a LockSecret locks him, so his correct password is refused below.
        await _server.Get<IUserDatabase>().SaveAsync(locked with { LockSecret = TripleDesCipher.Encrypt("secret") }, CancellationToken.None);

        // The name is sent in lower case, which matches the key that AddUserAsync stores.
        var ok = await PostTokenAsync(("grant_type", "password"), ("username", "ann"), ("password", "pass-1"));
        Assert.Equal(HttpStatusCode.OK, ok.Status);
        // AddUserAsync stores the token encrypted, and the endpoint answers with the plain text.
        Assert.Equal("token-ann", (string?)ok.Body["token"]);

        // A wrong password gives invalid_grant.
        Assert.Equal("invalid_grant", (string?)(await PostTokenAsync(("grant_type", "password"), ("username", "Ann"), ("password", "wrong"))).Body["error"]);
        // A missing password gives invalid_request instead.
        Assert.Equal("invalid_request", (string?)(await PostTokenAsync(("grant_type", "password"), ("username", "Ann"))).Body["error"]);
        // Any grant type other than password gives unsupported_grant_type.
        Assert.Equal("unsupported_grant_type", (string?)(await PostTokenAsync(("grant_type", "client_credentials"))).Body["error"]);
        Assert.Equal("invalid_grant", (string?)(await PostTokenAsync(("grant_type", "password"), ("username", "Bob"), ("password", "pass-2"))).Body["error"]);

        // GET is answered with 400 and invalid_request, not with a missing route.
        var get = await _server.CreateClient().GetAsync("/api/token");
        Assert.Equal(HttpStatusCode.BadRequest, get.StatusCode);
        Assert.Equal("invalid_request", (string?)JObject.Parse(await get.Content.ReadAsStringAsync())["error"]);
    }

    [Fact]
    public async Task UiRequests_AreAuthenticatedOnlyWhenTheirTypeNeedsAUser()
    {
        await _server.AddUserAsync("Cid", "pass-3", "token-cid");
        var client = _server.ClientWithToken("token-cid");
        // The controller allows anonymous calls and only reports whether the caller was
        // authenticated. The same valid token reads as authenticated for a type marked User and as
        // anonymous for a type marked None.
        Assert.Equal("true", await (await client.PostAsync("/ui-requests/NeedsUserRequest", null)).Content.ReadAsStringAsync());
        Assert.Equal("false", await (await client.PostAsync("/ui-requests/AnonymousRequest", null)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Settings_KeepAUserScopeApartFromTheGlobalOne()
    {
        var settings = _server.Get<GlobalAppSettings>();
        var userScope = new SettingsScope("User", "7");
        // The value is committed under the user scope alone. Disposing the updater at the end of
        // the block releases it.
        using (var updater = await settings.GetUpdaterAsync([userScope], null, CancellationToken.None))
        {
            updater.Set(GlobalAppSettingsKeys.Multitenancy, true);
            await updater.CommitAsync(CancellationToken.None);
        }

        // The global snapshot does not see the user-scope value, and the global updater has no
        // such key.
        Assert.False(settings.GetSnapshot().MultitenancyEnabled());
        Assert.True(settings.GetSnapshot([userScope], false).MultitenancyEnabled());
        using var global = await settings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        Assert.DoesNotContain(GlobalAppSettingsKeys.Multitenancy, global.GetAllRootKeys());

        using var user = await settings.GetUpdaterAsync([userScope], null, CancellationToken.None);
        // Deleting the key in the user scope and committing brings back false.
        user.Delete(GlobalAppSettingsKeys.Multitenancy);
        await user.CommitAsync(CancellationToken.None);
        Assert.False(settings.GetSnapshot([userScope], false).MultitenancyEnabled());
    }
}

/// <summary>
/// This class has no fixture, because it needs two servers opened one after the other on the same
/// file.
/// </summary>
public class DataProtectionTests
{
    [Fact]
    public async Task Keys_AreStoredEncrypted_AndUnprotectAfterARestart()
    {
        string protectedValue;
        string databasePath;
        // The first server is disposed at the end of this block, before the second one opens the
        // file.
        using (var first = new ServerFactory())
        {
            databasePath = first.DatabasePath;
            protectedValue = first.Get<IDataProtectionProvider>().CreateProtector("tests").Protect("value");
            // These are the raw rows of the key-ring table.
            var stored = await first.Get<DbWorker>().ValueColumnAsync<byte[]>("SELECT Xml FROM SecureStringXmlRepository");
            Assert.NotEmpty(stored);
            // The first row does not contain "<key" as UTF-8 text, so the key XML is not stored
            // readable.
            Assert.DoesNotContain("<key", System.Text.Encoding.UTF8.GetString(stored.First()));
        }

        using var second = new ServerFactory { DatabasePath = databasePath };
        // Unprotecting with the same purpose works only if the second server reads the key ring
        // back from the database and decrypts it.
        Assert.Equal("value", second.Get<IDataProtectionProvider>().CreateProtector("tests").Unprotect(protectedValue));
    }
}
