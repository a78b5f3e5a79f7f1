/*
 * Integration tests for the user service: creating, locking and unlocking users, password resets,
 * profile edits, deletion in several forms, creating and renaming users from a Windows directory,
 * and the operations one user may perform on another. Each test builds its own ServerFactory, so
 * no rows are shared between tests. Results are checked through IUserDatabase, raw SQL on
 * DbWorker, and logins requested over HTTP. Secrets stored on a user are read back through
 * TripleDesCipher.Decrypt, so the stored values are the encrypted form.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserServiceTests
{
    /// <summary>
    /// Loads a user by id with IncludeMarkedAsDeleted set, so users that are only marked deleted
    /// are still returned. Single throws if the query yields no row or more than one.
    /// </summary>
    private static async Task<ServerUser> StoredAsync(ServerFactory server, int userId) =>
        (await server.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(userId) with { IncludeMarkedAsDeleted = true }, CancellationToken.None)).Single();

    /// <summary>
    /// Posts an OAuth password grant to /api/token and returns the reply's "token" field. The tests
    /// treat a null result as a refused login.
    /// </summary>
    private static async Task<string?> TokenAsync(ServerFactory server, string username, string password)
    {
        var response = await server.CreateClient().PostAsync("/api/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = username, ["password"] = password }));
        return (string?)JObject.Parse(await response.Content.ReadAsStringAsync())["token"];
    }

    private static Task<int> CountAsync(ServerFactory server, string sql, object? param = null) => server.Get<DbWorker>().ValueAsync<int>(sql, param);

    /// <summary>
    /// Writes one root key in the global settings scope: take an updater, set the value, commit,
    /// and dispose the updater through the using.
    /// </summary>
    private static async Task SetGlobalAsync<T>(ServerFactory server, string rootKey, T value)
    {
        using var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.Set(rootKey, value);
        await updater.CommitAsync(CancellationToken.None);
    }

    [Fact]
    public async Task CreateAndActivate_LocksNewUsers_ArchivesPastTheSeats_AndUnlocksWithTheSecret()
    {
        using var server = new ServerFactory();
        using var scope = server.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserService>();

        // The lock secret given at creation is stored and can be decrypted back to the same text.
        // The first new user is not archived.
        var ann = await users.CreateUserAsync(users.CreateUserSource("ann@example.com", "Ann", lockSecret: "activate-1"), CancellationToken.None);
        Assert.Equal("activate-1", TripleDesCipher.Decrypt((await StoredAsync(server, ann.Id)).LockSecret!));
        Assert.False(ann.Archived);
        // The second user created in the same factory comes back archived, which the test name
        // ties to the licensed seats. An address that is not a valid email is rejected with
        // ArgumentException.
        Assert.True((await users.CreateUserAsync(users.CreateUserSource("bob@example.com", lockSecret: "activate-2"), CancellationToken.None)).Archived);
        await Assert.ThrowsAsync<ArgumentException>(() => users.CreateUserAsync(users.CreateUserSource("not an address", lockSecret: "x"), CancellationToken.None));

        // Unlocking with the wrong secret returns null and leaves the password unusable. With the
        // right secret, the stored lock secret is cleared and the token passed at unlock is what
        // the login returns.
        Assert.Null(await users.UnlockUserAsync(users.CreateUserSource("ann@example.com", "Ann", "Pass-1", "token-1", "cookie-1", "wrong"), CancellationToken.None));
        Assert.Null(await TokenAsync(server, "ann@example.com", "Pass-1"));
        await users.UnlockUserAsync(users.CreateUserSource("ann@example.com", "Ann", "Pass-1", "token-1", "cookie-1", "activate-1"), CancellationToken.None);
        Assert.Null((await StoredAsync(server, ann.Id)).LockSecret);
        Assert.Equal("token-1", await TokenAsync(server, "ann@example.com", "Pass-1"));

        // Locking again stores the new encrypted secret and blocks the password login once more.
        await users.LockUserAsync(users.CreateUserSource("ann@example.com", lockSecret: "lock-1"), CancellationToken.None);
        Assert.Equal("lock-1", TripleDesCipher.Decrypt((await StoredAsync(server, ann.Id)).LockSecret!));
        Assert.Null(await TokenAsync(server, "ann@example.com", "Pass-1"));
    }

    [Fact]
    public async Task PasswordReset_RequestsResetsExpiresAndHardResets()
    {
        using var server = new ServerFactory();
        using var scope = server.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserService>();
        var carl = await server.AddUserAsync("carl@example.com", "Old-1", "token-old");
        var dave = await server.AddUserAsync("dave@example.com", "Old-2", "token-dave");

        // One reset request is dated now and the other two days back.
        // RemoveAllExpiredPasswordResetsAsync below clears only the older one, so the expiry
        // window is shorter than two days and covers a request made just now.
        await users.ForgetPasswordAsync(new ManicTimeUser("carl@example.com", passwordResetSecret: "reset-1") { PasswordResetDate = DateTime.Now }, CancellationToken.None);
        await users.ForgetPasswordAsync(new ManicTimeUser("dave@example.com", passwordResetSecret: "reset-2") { PasswordResetDate = DateTime.Now.AddDays(-2) }, CancellationToken.None);
        Assert.Equal("reset-1", TripleDesCipher.Decrypt((await StoredAsync(server, carl.Id)).PasswordResetSecret!));

        await users.RemoveAllExpiredPasswordResetsAsync(CancellationToken.None);
        Assert.Null((await StoredAsync(server, dave.Id)).PasswordResetSecret);
        Assert.NotNull((await StoredAsync(server, carl.Id)).PasswordResetSecret);

        // A wrong reset secret returns null and changes nothing. The matching secret clears the
        // stored one and makes the new password and token usable.
        Assert.Null(await users.ResetPasswordAsync(new ManicTimeUser("carl@example.com", null, "New-1", "token-new", "cookie", passwordResetSecret: "wrong"), CancellationToken.None));
        await users.ResetPasswordAsync(new ManicTimeUser("carl@example.com", null, "New-1", "token-new", "cookie", passwordResetSecret: "reset-1"), CancellationToken.None);
        Assert.Null((await StoredAsync(server, carl.Id)).PasswordResetSecret);
        Assert.Equal("token-new", await TokenAsync(server, "carl@example.com", "New-1"));

        // Two custom work-time rows are seeded so the hard reset can be seen reducing them to a
        // single row.
        await server.Get<DbWorker>().NonQueryAsync("INSERT INTO CustomWorkTimeSettings (UserId, WeekStartDay, ChangedAt) VALUES (@Id, 1, NULL), (@Id, 3, NULL)", carl);
        const string stampSql = "SELECT SecurityStamp FROM ActiveUsers WHERE Id = @Id";
        var stampBefore = await server.Get<DbWorker>().ValueAsync<string?>(stampSql, carl);
        // A hard reset with no reset secret and ResetExpires of 1 is rejected. The accepted call
        // stores the new secret, changes SecurityStamp, leaves one work-time row equal to Monday,
        // and writes exactly one 'Password was hard reset!' log entry.
        await Assert.ThrowsAsync<ArgumentException>(() => users.ResetPasswordHardAsync(new ManicTimeUser("carl@example.com") { Name = carl, ResetExpires = 1 }, CancellationToken.None));
        await users.ResetPasswordHardAsync(new ManicTimeUser("carl@example.com", passwordResetSecret: "hard-1") { Name = carl, ResetExpires = 5 }, CancellationToken.None);
        var hardReset = await StoredAsync(server, carl.Id);
        Assert.Equal("hard-1", TripleDesCipher.Decrypt(hardReset.PasswordResetSecret!));
        Assert.NotEqual(stampBefore, await server.Get<DbWorker>().ValueAsync<string?>(stampSql, carl));
        Assert.Equal(new[] { (long)WeekStartDay.Monday }, (await server.Get<DbWorker>().ValueColumnAsync<long>("SELECT WeekStartDay FROM CustomWorkTimeSettings WHERE UserId = @Id", carl)).ToArray());
        Assert.Equal(1, await CountAsync(server, "SELECT COUNT(*) FROM UserLogService WHERE UserId = @Id AND Message LIKE 'Password was hard reset!%'", carl));
    }

    [Fact]
    public async Task Edits_ChangeEmailPrimaryTeamMailErrorAndActivity()
    {
        using var server = new ServerFactory();
        var erin = await server.AddUserAsync("erin@example.com", "pass", "token-erin");
        using var scope = server.ScopeAs(erin);
        var users = scope.ServiceProvider.GetRequiredService<UserService>();
        // This copy is taken before any edit. The EditUserAsync call below passes it as the user
        // to edit, to show that an edit from a stale copy keeps the email and primary team written
        // in between.
        var copyBeforeEdits = await StoredAsync(server, erin.Id);

        await users.ChangeUserEmailAsync(erin.Id, "erin@example.org", CancellationToken.None);
        Assert.Equal("erin@example.org", await server.Get<DbWorker>().ValueAsync<string>("SELECT Email FROM ActiveUsers WHERE Id = @Id", erin));

        // Setting the same primary team twice still yields a single log entry authored by the
        // user, so a repeated value is not logged again.
        Assert.Equal(7, (await users.SetPrimaryTeamAsync(erin.Id, 7)).PrimaryTeamId);
        await users.SetPrimaryTeamAsync(erin.Id, 7);
        Assert.Equal(7, (await StoredAsync(server, erin.Id)).PrimaryTeamId);
        Assert.Equal(1, await CountAsync(server, "SELECT COUNT(*) FROM UserLogService WHERE UserId = @Id AND AuthorId = @Id AND Message LIKE 'Primary team%'", erin));

        var edited = await users.EditUserAsync(copyBeforeEdits, new Dictionary<UserEditCommand, string> { [UserEditCommand.ChangeNickname] = "Ree" }, CancellationToken.None);
        Assert.Equal((7, "Ree"), (edited.PrimaryTeamId, edited.Nickname));
        Assert.Equal("erin@example.org", await server.Get<DbWorker>().ValueAsync<string>("SELECT Email FROM ActiveUsers WHERE Id = @Id", erin));
        // Clearing the primary team directly in the database and calling SetPrimaryTeamAsync again
        // writes the value back.
        await server.Get<IUserDatabase>().SaveAsync(edited with { PrimaryTeamId = null }, CancellationToken.None);
        await users.SetPrimaryTeamAsync(erin.Id, 7);
        Assert.Equal(7, (await StoredAsync(server, erin.Id)).PrimaryTeamId);

        // Recording a mail error throws InvalidOperationException for the user added through
        // AddUserAsync. For the user saved directly through IUserDatabase it succeeds and lands in
        // AuthenticationError.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.SetMailErrorAsync(erin.Id, "bounced", CancellationToken.None));
        var locked = await server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "fay@example.com", "fay@example.com", null, "secret"), CancellationToken.None);
        await users.SetMailErrorAsync(locked.Id, "bounced", CancellationToken.None);
        Assert.Equal("bounced", (await StoredAsync(server, locked.Id)).AuthenticationError);

        // Both the async and the non-async deactivate paths leave the stored user inactive.
        await users.DeactivateAsync(erin, CancellationToken.None);
        await users.Deactivate(locked, CancellationToken.None);
        Assert.False((await StoredAsync(server, erin.Id)).Active);
        Assert.False((await StoredAsync(server, locked.Id)).Active);
    }

    /// <summary>
    /// Tables seeded with a bare UserId row for each user. The delete tests check which of them are
    /// emptied.
    /// </summary>
    private static readonly string[] ScopeTables = ["ProductivityAssignmentDatabase", "LeaveDatabase", "LeaveNotifications", "AllowedLeaveDatabase", "ActiveSessionDatabase", "NotificationService"];
    /// <summary>
    /// Tables checked after the marking Delete to see which rows stay. TablesHoldingAsync keeps
    /// this order, so the expected list follows it too.
    /// </summary>
    private static readonly string[] ReferenceTables = ["ProjectsService", "ProjectViewHistory", "TagsService", "TimelineNotes", "TeamMembers", "UserRestrictions", "ServerRoleDatabase", "PasswordHasher", "Assignments"];

    /// <summary>
    /// Creates a user and gives it rows in every table the delete tests inspect. Table names are
    /// interpolated only from the fixed arrays above.
    /// </summary>
    private static async Task<ServerUser> AddUserWithRowsAsync(ServerFactory server, string username)
    {
        var user = await server.AddUserAsync(username, "pass", "token-" + username);
        var db = server.Get<DbWorker>();
        foreach (var table in ScopeTables.Concat(["TimelineNotes", "Assignments"]))
            await db.NonQueryAsync($"INSERT INTO {table} (UserId) VALUES (@Id)", user);
        // Tenant-scoped tables take the user id as TenantId, and per-user settings use the scope
        // 'User:' plus the id. INSERT OR IGNORE on team 1 lets a second user seeded in the same
        // factory join the existing team instead of failing on a duplicate id.
        await db.NonQueryAsync("""
            INSERT INTO ProjectsService (UserId, ProjectId) VALUES (@Id, 1);
            INSERT INTO ProjectViewHistory (UserId, ProjectId) VALUES (@Id, 1);
            INSERT INTO TagsService (UserId, Tag) VALUES (@Id, 'tag');
            INSERT INTO CategoryDatabase (UserId, Name, IsCustom) VALUES (@Id, 'mine', 1);
            INSERT INTO AnnualLeaveDatabase (UserId, Kind) VALUES (@Id, 'Summary'), (@Id, 'Setup'), (@Id, 'Allowance');
            INSERT INTO TimelineGroups (TimelineKey, UserId, SchemaName) VALUES ('timeline-' || @Id, @Id, 'Tags');
            INSERT INTO TimelineTags (TimelineKey, StartTime, EndTime, Tag) VALUES ('timeline-' || @Id, '09:00', '10:00', 'tag');
            INSERT OR IGNORE INTO TeamDatabase (Id, Name) VALUES (1, 'team');
            INSERT INTO TeamMembers (TeamId, UserId, IsManager) VALUES (1, @Id, 0);
            INSERT INTO UserRestrictions (UserId, ManagerId, Operation) VALUES (@Id, 99, 'Lock');
            INSERT INTO ServerRoleDatabase (RoleName, UserId) VALUES ('Administrators', @Id);
            INSERT INTO PasswordHasher (UserId, Hash) VALUES (@Id, 'h');
            INSERT INTO CustomWorkTimeSettings (UserId, WeekStartDay) VALUES (@Id, 1);
            INSERT INTO LeaveTypeDatabase (TenantId, Name) VALUES (@Id, 'holiday');
            INSERT INTO TagCombinationListDatabase (TenantId, TagCombination) VALUES (@Id, 'a, b');
            INSERT INTO GlobalAppSettings (Scope, RootKey, Value) VALUES ('User:' || @Id, 'ClientSettings', '{}');
            """, user);
        return user;
    }

    /// <summary>
    /// Returns, in input order, the tables that hold at least one row for the user. ActiveUsers is
    /// matched on Id and every other table on UserId.
    /// </summary>
    private static async Task<string[]> TablesHoldingAsync(ServerFactory server, ServerUser user, IEnumerable<string> tables)
    {
        var holding = new List<string>();
        foreach (var table in tables)
            if (await CountAsync(server, $"SELECT COUNT(*) FROM {table} WHERE {(table == "ActiveUsers" ? "Id" : "UserId")} = @Id", user) > 0)
                holding.Add(table);
        return holding.ToArray();
    }

    [Fact]
    public async Task Delete_RemovesTheUserAndItsRows_InBothForms()
    {
        using var server = new ServerFactory();
        using var scope = server.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserService>();

        var gil = await AddUserWithRowsAsync(server, "gil@example.com");
        // DeleteAsync removes the user row, the listed per-user rows and custom categories. Of the
        // annual leave rows only the 'Allowance' kind stays. NotificationService is left out of
        // this check.
        await users.DeleteAsync(gil.Id, CancellationToken.None);
        Assert.Empty(await TablesHoldingAsync(server, gil, ["ActiveUsers"]));
        Assert.Empty(await TablesHoldingAsync(server, gil, ScopeTables.Except(["NotificationService"]).Concat(["TimelineGroups", "TeamMembers", "ServerRoleDatabase", "PasswordHasher"])));
        Assert.Equal(0, await CountAsync(server, "SELECT COUNT(*) FROM CategoryDatabase WHERE UserId = @Id", gil));
        Assert.Equal(new[] { "Allowance" }, (await server.Get<DbWorker>().ValueColumnAsync<string>("SELECT Kind FROM AnnualLeaveDatabase WHERE UserId = @Id", gil)).ToArray());

        var hal = await AddUserWithRowsAsync(server, "hal@example.com");
        // Delete keeps the user row but marks it deleted. Of the reference, timeline and work-time
        // tables, only ServerRoleDatabase, PasswordHasher and Assignments keep rows. User-scoped
        // settings are removed, and one log line records the deletion.
        await users.Delete(hal.Id, CancellationToken.None);
        Assert.True((await StoredAsync(server, hal.Id)).Deleted);
        Assert.Equal(new[] { "ServerRoleDatabase", "PasswordHasher", "Assignments" }, await TablesHoldingAsync(server, hal, ReferenceTables.Concat(["TimelineGroups", "CustomWorkTimeSettings"])));
        Assert.Equal(0, await CountAsync(server, "SELECT COUNT(*) FROM GlobalAppSettings WHERE Scope = 'User:' || @Id", hal));
        Assert.Equal(1, await CountAsync(server, "SELECT COUNT(*) FROM UserLogService WHERE UserId = @Id AND Message = 'ManicTime/hal@example.com (' || @Id || ') has deleted all of data.'", hal));

        var ida = await AddUserWithRowsAsync(server, "ida@example.com");
        // The refresh loads this user's timeline into the timeline service before
        // DeleteUserTimelines runs. The final count covers the whole TimelineTags table, so tags
        // from the two users deleted above are gone as well.
        await server.Get<Oblatix.ManicTime.Shared.Timelines.ITimelineService>().RefreshAllAsync(CancellationToken.None);
        await users.DeleteUserTimelines(ida.Id, CancellationToken.None);
        Assert.Equal(0, await CountAsync(server, "SELECT COUNT(*) FROM TimelineGroups WHERE UserId = @Id", ida));
        Assert.Equal(0, await CountAsync(server, "SELECT COUNT(*) FROM TimelineTags"));

        // One custom work time is tied to this user's id and one has no user. Only the unowned one
        // survives DeleteLocalServerUsersSingleUserWorkTime.
        await SetGlobalAsync(server, GlobalAppSettingsKeys.WorkTimeCustomWorkTime, new[] { new CustomWorkTime("own", true, ida.Id), new CustomWorkTime("shared", false, null) });
        await users.DeleteLocalServerUsersSingleUserWorkTime(ida.Id, CancellationToken.None);
        using (var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(CancellationToken.None))
            Assert.Equal(new[] { "shared" }, updater.GetWorkTimeCustomWorkTime().Select(workTime => workTime.Name));

        // Marking the user deleted first is what lets RemoveAllDeletedUserReferences find it and
        // clear its project rows.
        await server.Get<IUserDatabase>().SaveAsync(ida.Delete(), CancellationToken.None);
        await users.RemoveAllDeletedUserReferences(CancellationToken.None);
        Assert.Equal(0, await CountAsync(server, "SELECT COUNT(*) FROM ProjectsService WHERE UserId = @Id", ida));
    }

    [Fact]
    public async Task RemoveUserReferences_DeletesTheUserAndItsTenantsRows()
    {
        // A fresh temp data directory per run, so the screenshot folder created below cannot
        // collide with another run's.
        using var server = new ServerFactory { Settings = { ["DataDirectory"] = Path.Combine(Path.GetTempPath(), $"data-{Guid.NewGuid():N}") } };
        using var scope = server.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserService>();
        // Multitenancy is switched on before the users are seeded.
        await SetGlobalAsync(server, GlobalAppSettingsKeys.Multitenancy, true);
        var jo = await AddUserWithRowsAsync(server, "jo@example.com");
        var kai = await AddUserWithRowsAsync(server, "kai@example.com");
        var screenshots = Directory.CreateDirectory(Path.Combine(server.Settings["DataDirectory"], jo.Id.ToString()));
        File.WriteAllText(Path.Combine(screenshots.FullName, "shot.jpg"), "x");

        // All the user's rows, its tenant rows and its settings scope are removed, along with the
        // data folder named after its id. The other user's Assignments row stays, so the cleanup
        // is limited to this user.
        await users.RemoveUserReferencesAsync(jo, CancellationToken.None);
        Assert.Empty(await TablesHoldingAsync(server, jo, ["ActiveUsers", "TimelineGroups", "ServerRoleDatabase", "LeaveDatabase", "LeaveNotifications", "AllowedLeaveDatabase", "NotificationService", "AnnualLeaveDatabase", "TeamMembers", "CustomWorkTimeSettings", "Assignments"]));
        Assert.Equal(0, await CountAsync(server, "SELECT (SELECT COUNT(*) FROM LeaveTypeDatabase WHERE TenantId = @Id) + (SELECT COUNT(*) FROM TagCombinationListDatabase WHERE TenantId = @Id) + (SELECT COUNT(*) FROM GlobalAppSettings WHERE Scope = 'User:' || @Id)", jo));
        Assert.Equal(new[] { "Assignments" }, await TablesHoldingAsync(server, kai, ["Assignments"]));
        Assert.False(Directory.Exists(screenshots.FullName));
    }

    [Fact]
    public async Task GetOrCreate_StoresOneRowForANewUser_WhenTwoScopesAskAtOnce()
    {
        using var server = new ServerFactory();
        // The directory lookup waits 300 ms, which keeps both concurrent calls inside the create
        // path at the same time. The assertion then requires exactly one stored row for the key.
        var slowDirectory = new WindowsUser("S-1-5-21-5", "OFFICE\\eve", async (_, cancellationToken) => { await Task.Delay(300, cancellationToken); return "Eve"; });
        using var first = server.Services.CreateScope();
        using var second = server.Services.CreateScope();
        await Task.WhenAll(first.ServiceProvider.GetRequiredService<UserService>().GetOrCreateUserAsync(slowDirectory, CancellationToken.None),
            second.ServiceProvider.GetRequiredService<UserService>().GetOrCreateUserAsync(slowDirectory, CancellationToken.None));
        Assert.Equal(1, await CountAsync(server, "SELECT COUNT(*) FROM ActiveUsers WHERE UserKey = 'S-1-5-21-5'"));
    }

    [Fact]
    public async Task DirectorySync_CreatesRenamesAndUpdatesWindowsUsers()
    {
        using var server = new ServerFactory { Settings = { ["WindowsDirectory:Path"] = WindowsUserTests.WriteAccounts() } };
        using var scope = server.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserService>();
        var finder = server.Get<IWindowsUserFinder>();

        // One user is found by bare name and one by security id, and both are created as Windows
        // users with the directory display names. The second is archived, like the second user in
        // the creation test.
        var created = await users.GetOrCreateUsersAsync([finder.Find("ann")!, finder.FindBySecurityId("S-1-5-21-3")!], CancellationToken.None);
        Assert.Equal(new[] { "Ann Lee", "Cid Park" }, created.Select(user => user.DisplayName).ToArray());
        Assert.Equal(new[] { "Windows", "Windows" }, created.Select(user => user.UserType).ToArray());
        Assert.True(created[1].Archived);
        // A second call for a directory user reports that the user existed. A plain user with an
        // unknown email is not created; the call throws UserNotFoundException instead.
        Assert.True((await users.GetOrCreateUserAsync(finder.Find("ann")!, CancellationToken.None)).UserExisted);
        await Assert.ThrowsAsync<UserNotFoundException>(() => users.GetOrCreateUserAsync(new ManicTimeUser("nobody@example.com"), CancellationToken.None));

        var ann = created[0];
        // Updating from the directory bumps Version by one, clears the stale WindowsName, and
        // copies the first name and nickname from the accounts file.
        await users.UpdateNamesFromActiveDirectoryAsync([ann with { WindowsName = "old" }], CancellationToken.None);
        Assert.Equal((ann.Version + 1, (string?)null, "Ann", "annie"), ((await StoredAsync(server, ann.Id)).Version, (await StoredAsync(server, ann.Id)).WindowsName, (await StoredAsync(server, ann.Id)).FirstName, (await StoredAsync(server, ann.Id)).Nickname));
        // This account's directory names are empty strings, so names come from the stored display
        // name. A three-word display name gives its first word as first name and nickname and the
        // other two words as last name.
        var bob = await server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21-2", "OFFICE\\bob", "Bob Ray Jones"), CancellationToken.None);
        await users.UpdateNamesFromActiveDirectoryAsync([bob], CancellationToken.None);
        var bobNames = await StoredAsync(server, bob.Id);
        Assert.Equal(("Bob", "Ray Jones", "Bob"), (bobNames.FirstName, bobNames.LastName, bobNames.Nickname));

        // With Windows authentication set, a stale username and display name are rewritten from
        // the directory, and the username takes the form domain, backslash, account name.
        await SetGlobalAsync(server, GlobalAppSettingsKeys.AuthenticationType, "Windows");
        var cid = created[1];
        await users.UpdateNameFromActiveDirectory(cid with { Username = "stale", DisplayName = "Stale" }, CancellationToken.None);
        Assert.Equal(("OFFICE\\cid", "Cid Park"), ((await StoredAsync(server, cid.Id)).Username, (await StoredAsync(server, cid.Id)).DisplayName));

        // This username differs from the existing one only in letter case.
        // RenameDuplicateUsernames keeps the original and appends "_old" to the copy.
        var copy = await server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21-9", "office\\CID", "Cid Copy"), CancellationToken.None);
        await users.RenameDuplicateUsernames(CancellationToken.None);
        Assert.Equal("OFFICE\\cid", (await StoredAsync(server, cid.Id)).Username);
        Assert.Equal("office\\CID_old", (await StoredAsync(server, copy.Id)).Username);

        // Giving the copy the same user key as the original makes the async rename mark the
        // original's WindowsName with a 'renamed/' prefix and the copy's with 'unknown/'. It also
        // splits the copy's display name into first and last name.
        await server.Get<IUserDatabase>().SaveAsync(copy with { UserKey = "S-1-5-21-3" }, CancellationToken.None);
        await users.RenameDuplicateUsernamesAsync(CancellationToken.None);
        Assert.Equal(new[] { "renamed/cid", "unknown/cid" }, new[] { (await StoredAsync(server, cid.Id)).WindowsName!, (await StoredAsync(server, copy.Id)).WindowsName! });
        Assert.Equal(("Cid", "Copy"), ((await StoredAsync(server, copy.Id)).FirstName, (await StoredAsync(server, copy.Id)).LastName));
    }

    [Fact]
    public async Task OperationsAndSeats_FollowLicenceStateAndWhoAsks()
    {
        using var server = new ServerFactory();
        var kim = await server.AddUserAsync("kim@example.com", "pass", "token-kim");
        var lee = await server.AddUserAsync("lee@example.com", "pass", "token-lee");
        using var scope = server.ScopeAs(kim);
        var users = scope.ServiceProvider.GetRequiredService<UserService>();

        // With two users the seat check reports false and unarchiving is refused. After a Windows
        // user named after the current OS account is saved, the check reports true.
        Assert.False(await users.IsUserCountBelowLicenseLimitAsync());
        Assert.False(await users.CheckAllowedOperationsAsync(lee.Archive(), kim.Id, ServerUserOperation.Unarchive));
        var osAccount = await server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21-7", Environment.UserName, null), CancellationToken.None);
        Assert.True(await users.IsUserCountBelowLicenseLimitAsync());
        await server.Get<IUserDatabase>().SaveAsync(osAccount.Delete(), CancellationToken.None);
        // After that user is marked deleted and a licence is assigned with an empty tag pair, the
        // seat check stays true and unarchiving is allowed.
        await server.Get<Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.LicenseWriter>().AssignLicenseToServerAsync(TagPair.Empty, CancellationToken.None);
        Assert.True(await users.IsUserCountBelowLicenseLimitAsync());
        Assert.True(await users.CheckAllowedOperationsAsync(lee.Archive(), kim.Id, ServerUserOperation.Unarchive));
        Assert.True(await users.CheckAllowedOperationsAsync(lee, kim.Id, ServerUserOperation.ResetPassword));

        // Callers may delete another user but never themselves.
        var withCurrent = (await users.GetUsersAllowedOperationsWithCurrentUserAsync([kim, lee], kim.Id, CancellationToken.None))!;
        Assert.DoesNotContain(ServerUserOperation.Delete, withCurrent[kim.Id]);
        Assert.Contains(ServerUserOperation.Delete, withCurrent[lee.Id]);

        // A restriction row naming the caller as manager limits what the caller may do to that
        // user to Lock alone. On the caller's own account only Edit is returned.
        await server.Get<DbWorker>().NonQueryAsync("INSERT INTO UserRestrictions (UserId, ManagerId, Operation) VALUES (@lee, @kim, 'Lock')", new { lee = lee.Id, kim = kim.Id });
        var granted = await users.GetAllowedOperationsAsync([kim, lee], kim.Id, CancellationToken.None);
        Assert.Equal(new[] { ServerUserOperation.Lock }, granted[lee.Id]);
        Assert.Equal(new[] { ServerUserOperation.Edit }, await ((IUserService)users).GetAllowedOperationsAsync(kim, kim.Id));

        // Under the Administrators role every ServerUserOperation value is granted.
        using var adminScope = server.ScopeAs(kim, ServerRoleDatabase.Administrators);
        var all = await adminScope.ServiceProvider.GetRequiredService<UserService>().GetAllowedOperationsAsync([lee], kim.Id, CancellationToken.None);
        Assert.Equal(Enum.GetValues<ServerUserOperation>().Length, all[lee.Id].Count);
    }

    [Fact]
    public async Task Start_CreatesTheFirstAdministrator()
    {
        // The administrator credentials come from configuration. The test expects startup to
        // create that account, so a token can be obtained without adding a user first.
        using var server = new ServerFactory { Settings = { ["Administrator:Username"] = "root@example.com", ["Administrator:Password"] = "Start-1" } };
        var token = await TokenAsync(server, "root@example.com", "Start-1");
        Assert.NotNull(token);
        var client = server.ClientWithToken(token);
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/license")).StatusCode);
    }
}
