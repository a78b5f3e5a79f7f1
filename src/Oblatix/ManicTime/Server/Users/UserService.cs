/*
 * Deletes users together with their per-user data, and keeps the names of users from Windows
 * accounts in line with what the directory lookup returns. Deletion clears each dependent store
 * inside a scope opened for that user. It then removes the user row and prunes roles, teams and
 * password hashes against the ids that remain. The two Windows-only methods look up every
 * Windows-sourced user through the user finder. One fills or replaces first, last and nick names;
 * the other renames clashing usernames. Most collaborators come from the constructor; the rest are
 * resolved from the service provider when the service is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Auth;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.SignalR;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly LicenseStatusProvider _licenseReader;

    public bool CanEditUsers { get; } = true;

    /// <summary>
    /// The lock is static, so one instance is shared by every UserService object.
    /// </summary>
    private static readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        // These services are taken from the provider rather than as parameters, and
        // GetRequiredService throws when one is not registered.
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
        db = serviceProvider.GetRequiredService<DbWorker>();
        cacheService = serviceProvider.GetRequiredService<UserCacheService>();
        userLogService = serviceProvider.GetRequiredService<UserLogService>();
        publisher = serviceProvider.GetRequiredService<NotificationPublisher>();
        notificationsSettings = serviceProvider.GetRequiredService<NotificationsSettings>();
        authenticatedUserProvider = serviceProvider.GetRequiredService<AuthenticatedUserProvider>();
        // This binds a delegate to the method, so each call asks for the id of the user
        // authenticated at that moment rather than at construction.
        getCurrentUserId = authenticatedUserProvider.GetIdOrDefault;
        adInfoService = serviceProvider.GetRequiredService<AdInfoService>();
        projectsService = serviceProvider.GetRequiredService<ProjectsService>();
        tagsService = serviceProvider.GetRequiredService<TagsService>();
        restrictions = serviceProvider.GetRequiredService<UserRestrictions>();
        teamIndexingService = serviceProvider.GetRequiredService<TeamIndexingService>();
        serverLicenses = serviceProvider.GetRequiredService<ServerLicenses>();
        authorizationService = serviceProvider.GetRequiredService<AuthorizationService>();
        allowedOperationsProvider = serviceProvider.GetRequiredService<AllowedOperationsProvider>();
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // An unknown id makes deletion a silent no-op.
        if (await _userDatabase.GetOrNullAsync(userId, cancellationToken) is not { } user)
            return;

        // Sources and screenshot folders are captured before anything is deleted, because the
        // logging and the size update after the user row is gone still need them.
        List<string> authenticationSources;
        List<string> screenshotFolders;
        await using (var userContextScope = await _userContextScopeFactory.CreateAsync(user.Id, cancellationToken))
        {
            authenticationSources = (await userContextScope.UserDatabase.GetSourcesAsync(cancellationToken)).ToList();

            // Pending rescheduling is processed before the folder list is read, so the list comes
            // from the state after that processing.
            await _screenshotsDiagnosticsService.ProcessPendingRescheduleAsync(cancellationToken);
            screenshotFolders = await _screenshotsDiagnosticsService.GetScreenshotFoldersAsync(cancellationToken);

            // Every dependent store is cleared through the user's own scope before the user row
            // itself is deleted.
            await userContextScope.ProductivityAssignmentDatabase.DeleteAllForUserAsync(cancellationToken);
            await userContextScope.CategoryDatabase.DeleteCustomCategoriesForUserAsync(cancellationToken);
            await userContextScope.LeaveDatabase.DeleteByUserIdAsync(user.Id, cancellationToken);
            await userContextScope.LeaveDatabase.DeleteNotificationsAsync(user.Id, cancellationToken);
            await userContextScope.AllowedLeaveDatabase.DeleteAllForUserAsync(cancellationToken);
            await userContextScope.AnnualLeaveDatabase.DeleteSummaryForUserAsync(cancellationToken);
            await userContextScope.AnnualLeaveDatabase.DeleteSetupForUserAsync(cancellationToken);
            await userContextScope.ActiveSessionDatabase.DeleteAllForUserAsync(cancellationToken);
            await userContextScope.TimelineDatabase.DeleteAllForUserAsync(cancellationToken);
        }
        // The row is deleted only after the scope has been disposed, through the service-wide
        // database rather than the scoped one.
        await _userDatabase.DeleteAsync(userId, cancellationToken);

        await _timelineService.RefreshAllAsync(cancellationToken);
        // Reference cleanup reads the ids that remain, so it must run after the row deletion to
        // see this user gone.
        await RemoveAllDeletedUserReferencesAsync(cancellationToken);
        await _screenshotsDiagnosticsService.UpdateDataDirectorySizeAsync(screenshotFolders, cancellationToken);

        // One log entry is written per authentication source, so a user with no sources is deleted
        // without a log line.
        foreach (var authenticationSource in authenticationSources)
        {
            _logger.LogInformation("Deleted user: {UserName} ({Source})", user.GetName(), authenticationSource);
        }
    }

    /// <summary>
    /// Gets the id of every remaining user and hands that same list to the hash store, the server
    /// roles and the teams, each of which prunes against it.
    /// </summary>
    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        var allUserIds = await _userDatabase.GetAllIdsAsync(cancellationToken);
        await _passwordHasher.RemoveAllDeletedUsersFromHashStoreAsync(allUserIds, cancellationToken);
        await _serverRoleDatabase.RemoveAllDeletedUsersFromHashAsync(allUserIds, cancellationToken);
        await _teamDatabase.RemoveAllDeletedUsersAsync(allUserIds, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            // Only Windows-sourced users are touched, and a user whose lookup returns null is
            // skipped without any edit.
            if (user.Source.Type != UserSourceType.Windows)
                continue;

            if (await _windowsUserFinder.FindUserNameAsync(user.Source, cancellationToken) is not { } userInfo)
                continue;

            // The stored name is split at most once per user: the local function fills it lazily
            // through ??= and the later calls reuse it.
            string[]? parts = null;

            void UpdateField(UserEditCommand command, string set, Func<string[], string> get, Dictionary<UserEditCommand, string> commands)
            {
                // A field is filled from the stored name only when the directory gives no value
                // for it. A non-blank directory value is written as is.
                if (string.IsNullOrWhiteSpace(set))
                {
                    // Take a blank directory first and last name with stored name "Ann Marie
                    // Smith". Parts become ["Ann","Marie","Smith"], giving first "Ann", last
                    // "Marie Smith" and nickname "Ann". With "Ann" alone, the last name becomes
                    // "?". A blank stored name yields no parts, so that field is left out of the
                    // commands.
                    parts ??= (user.GetName()?.Trim() ?? string.Empty).Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 0)
                        commands[command] = get(parts);
                }
                else
                    commands[command] = set;
            }

            // Every matched user is sent a version increment and a Windows name clear, whatever
            // happens to the name fields.
            Dictionary<UserEditCommand, string> commands = new()
            {
                { UserEditCommand.IncrementVersion, string.Empty },
                { UserEditCommand.ClearWindowsName, string.Empty },
            };

            UpdateField(UserEditCommand.ChangeFirstName, userInfo.FirstName, parts => parts[0], commands);
            UpdateField(UserEditCommand.ChangeLastName, userInfo.LastName, parts =>
                parts.Length <= 1
                    ? "?"
                    : string.Join(' ', parts[1..]),
                commands);
            UpdateField(UserEditCommand.ChangeNickname, userInfo.Nickname, parts =>
                parts.Length != 0
                    ? parts[0]
                    : "?",
                commands);

            if (commands.Count > 0)
                await ((IUserService)this).EditUserAsync(user, commands, cancellationToken);
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllAsync(cancellationToken);
        // The query is lazy and runs when the loop enumerates it. Each lookup is waited on
        // synchronously through Result. Usernames are grouped case-insensitively under the current
        // culture, and only groups with two or more users are kept.
        var groups = users
            .Where(x => x.Source.Type == UserSourceType.Windows)
            .Select(user => new
            {
                WindowsName = _windowsUserFinder.FindUserNameAsync(user.Source, cancellationToken).Result,
                User = user,
            })
            .Where(x => x.WindowsName != null)
            .GroupBy(x => x.WindowsName!.Username, StringComparer.CurrentCultureIgnoreCase)
            .Where(x => x.Count() > 1);

        foreach (var group in groups)
        {
            // Inside a group the first user is expected to end in domain "renamed" and every later
            // one in "unknown". The flag flips after the first user even when that user is
            // skipped.
            var isFirstRenamed = false;

            foreach (var user in group)
            {
                var domain = user.WindowsName!.Domain;
                var expectedDomain = isFirstRenamed ? "unknown" : "renamed";
                isFirstRenamed = true;

                // A user whose domain already equals the expected one is left alone, so running
                // the method again does not rename users it has already handled.
                if (domain.Equals(expectedDomain, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Take two users named "jdoe" from domains CORP and OLD: the first becomes
                // "renamed/jdoe" and the second "unknown/jdoe". A user with a blank domain gets
                // just "renamed" or "unknown".
                var newWindowsName = string.IsNullOrWhiteSpace(domain) ? expectedDomain : $"{expectedDomain}/{user.WindowsName.Username}";
                string? firstName = null;
                string? lastName = null;
                // The stored full name is used only when the domain is non-blank, and only to fill
                // a first or last name that is currently blank.
                var firstAndLastNames = string.IsNullOrWhiteSpace(domain) ? null : user.User.GetName();

                if (string.IsNullOrWhiteSpace(user.User.FirstName) && !string.IsNullOrWhiteSpace(firstAndLastNames))
                {
                    // "Ann Smith" gives first name "Ann" and last name "Smith". A one-word name
                    // such as "Ann" sets the last name to an empty string, because joining no
                    // remaining words yields "".
                    firstName = firstAndLastNames.Split(' ').FirstOrDefault() ?? firstAndLastNames;
                }
                if (string.IsNullOrWhiteSpace(user.User.LastName) && !string.IsNullOrWhiteSpace(firstAndLastNames))
                {
                    var lastNames = firstAndLastNames.Split(' ').Skip(1);
                    lastName = string.Join(' ', lastNames);
                }

                // The scope is opened per user and disposed at the end of each loop pass. The edit
                // writes a copy of the record with the new Windows name and names and increments
                // the version.
                await using var userContextScope = await _userContextScopeFactory.CreateAsync(user.User.Id, cancellationToken);
                await userContextScope.UserDatabase.EditAsync(user.User with { WindowsName = newWindowsName, FirstName = firstName ?? user.User.FirstName, LastName = lastName ?? user.User.LastName }, UserEditCommand.IncrementVersion, cancellationToken);
            }
        }
    }
}
