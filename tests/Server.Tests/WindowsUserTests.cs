/*
 * Tests for Windows account lookups and for which users a caller may see. WriteAccounts writes a
 * JSON accounts file to a unique temp path; factories read it through the WindowsDirectory:Path
 * setting, and UserServiceTests uses it too. The first account uses the machine's NetBIOS domain
 * and is the one looked up by bare user name. The others are in a fixed domain and are looked up
 * by security id.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Server.Tests;

public class WindowsUserTests
{
    public static string WriteAccounts()
    {
        var path = Path.Combine(Path.GetTempPath(), $"accounts-{Guid.NewGuid():N}.json");
        // In the $$ raw string, double braces interpolate and single braces stay literal JSON. The
        // second account has empty name fields and the third has only a display name.
        File.WriteAllText(path, $$"""
            [
              { "securityId": "S-1-5-21-1", "domain": "{{SharedWindowsHelper.GetMachineNetBiosDomain()}}", "userName": "ann", "displayName": "Ann Lee", "firstName": "Ann", "lastName": "Lee", "nickname": "annie" },
              { "securityId": "S-1-5-21-2", "domain": "OFFICE", "userName": "bob", "displayName": "", "firstName": "", "lastName": "", "nickname": "" },
              { "securityId": "S-1-5-21-3", "domain": "OFFICE", "userName": "cid", "displayName": "Cid Park" }
            ]
            """);
        return path;
    }

    [Fact]
    public async Task WindowsUserDetails_AreTheDirectoryDisplayName_OrNull()
    {
        using var server = new ServerFactory { Settings = { ["WindowsDirectory:Path"] = WriteAccounts() } };
        var finder = server.Get<IWindowsUserFinder>();

        // Details carry the directory display name. An empty display name, or a WindowsUser built
        // without a lookup function, yields null.
        Assert.Equal("Ann Lee", (await finder.Find("ann")!.GetUserDetailsAsync(TimeSpan.FromSeconds(1), CancellationToken.None))!.Name);
        Assert.Null(await finder.FindBySecurityId("S-1-5-21-2")!.GetUserDetailsAsync(TimeSpan.FromSeconds(1), CancellationToken.None));
        Assert.Null(await new WindowsUser("S-1-5-21-2", "OFFICE\\bob").GetUserDetailsAsync(TimeSpan.FromSeconds(1), CancellationToken.None));

        // A lookup that blocks past the timeout, and one whose task is cancelled before it starts.
        var blocking = new WindowsUser("S-1-5-21-4", "OFFICE\\dan", (_, _) => Task.Run(() => { Thread.Sleep(5000); return (string?)"Dan"; }));
        // The lookup sleeps five seconds but the timeout is 100 ms. Getting null in under three
        // seconds shows the call returns without waiting for the lookup to finish.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Null(await blocking.GetUserDetailsAsync(TimeSpan.FromMilliseconds(100), CancellationToken.None));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3));
        var notStarted = new WindowsUser("S-1-5-21-4", "OFFICE\\dan", (_, token) => Task.Run(() => (string?)"Dan", token));
        // The token is already cancelled, so Task.Run never starts the lookup. The call returns
        // null rather than throwing.
        Assert.Null(await notStarted.GetUserDetailsAsync(TimeSpan.FromSeconds(1), new CancellationToken(true)));
    }

    [Fact]
    public async Task VisibleUsers_FollowRolesTeamsAndMultitenancy()
    {
        using var server = new ServerFactory();
        var admin = await server.AddUserAsync("Boss", "pass", "t1", administrator: true);
        var manager = await server.AddUserAsync("Manager", "pass", "t2");
        var member = await server.AddUserAsync("Member", "pass", "t3");
        var outsider = await server.AddUserAsync("Outsider", "pass", "t4");
        // Team 1 has one manager and one plain member. The fourth user stays outside any team.
        await server.Get<DbWorker>().NonQueryAsync("INSERT INTO TeamDatabase (Id, Name) VALUES (1, 'Team'); INSERT INTO TeamMembers (TeamId, UserId, IsManager) VALUES (1, @manager, 1), (1, @member, 0)", new { manager = manager.Id, member = member.Id });
        int[] everyone = [admin.Id, manager.Id, member.Id, outsider.Id];

        // Opens a scope as the given user with the given roles and returns the ids of the visible
        // users in ascending order, so the results can be compared with sorted arrays.
        async Task<int[]> VisibleAsync(ServerUser user, int[]? ids, params string[] roles)
        {
            using var scope = server.ScopeAs(user, roles);
            var users = await scope.ServiceProvider.GetRequiredService<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(ids, CancellationToken.None);
            return users.Select(user => user.Id).Order().ToArray();
        }

        // An administrator sees everyone, the manager sees itself and its team member, and the
        // member sees only itself. An empty id list gives an empty result.
        Assert.Equal(everyone, await VisibleAsync(admin, everyone, ServerRoleDatabase.Administrators));
        Assert.Equal([manager.Id, member.Id], await VisibleAsync(manager, everyone));
        Assert.Equal([member.Id], await VisibleAsync(member, everyone));
        Assert.Empty(await VisibleAsync(admin, [], ServerRoleDatabase.Administrators));

        using (var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.Set(GlobalAppSettingsKeys.Multitenancy, true);
            await updater.CommitAsync(CancellationToken.None);
        }
        // With multitenancy on, a null id list, unlike the empty list above, returns a user: here
        // only the administrator itself.
        Assert.Equal([admin.Id], await VisibleAsync(admin, null, ServerRoleDatabase.Administrators));
    }
}
