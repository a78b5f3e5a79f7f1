using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authorization;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Auth;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.DataProtection;
using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.SignalR;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

// Ciphers throw InvalidOperationException until both keys are applied, so this runs before any
// service is built.
KeyLoader.ApplyPrimaryKey();
KeyLoader.ApplySecondaryKey();

var builder = WebApplication.CreateBuilder(args);

// The server's own services live in one container; the web host runs on a child scope of it.
var containerBuilder = new ContainerBuilder();
// This is the host's own configuration object, so container services read the same settings as the
// host, test settings included.
containerBuilder.RegisterInstance<IConfiguration>(builder.Configuration);
containerBuilder.RegisterType<DbWorker>().SingleInstance();
containerBuilder.RegisterType<GlobalAppSettings>().SingleInstance();
containerBuilder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
containerBuilder.RegisterType<ServerRoleDatabase>().SingleInstance();
containerBuilder.RegisterType<PasswordHasher>().SingleInstance();
containerBuilder.RegisterType<TokenGenerator>().SingleInstance();
containerBuilder.RegisterType<SecureStringXmlRepository>().SingleInstance();
containerBuilder.RegisterType<RequestTypeCache>().SingleInstance();
containerBuilder.RegisterType<LicenseServerChecker>().As<ILicenseChecker>().SingleInstance();
containerBuilder.RegisterType<LicenseStatusProvider>().SingleInstance();
containerBuilder.RegisterType<LicenseDataProvider>().SingleInstance();
containerBuilder.RegisterType<LicenseWriter>().SingleInstance();
containerBuilder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
containerBuilder.RegisterType<ServerTagTimelineService>().SingleInstance();
containerBuilder.RegisterType<TagImportService>().SingleInstance();
containerBuilder.RegisterType<TimelineLockService>().SingleInstance();
// Per lifetime scope means one instance per request scope of the host. Resolving it from the root
// would share one instance for every caller.
containerBuilder.RegisterType<ErrorHelper>().InstancePerLifetimeScope();
containerBuilder.RegisterModule<MyTimelinesModule>();
containerBuilder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
containerBuilder.RegisterType<TeamDatabase>().SingleInstance();
containerBuilder.RegisterType<TeamMembersChecker>().InstancePerLifetimeScope();
containerBuilder.RegisterType<VisibleUsersChecker>().InstancePerLifetimeScope();
// CreateFirstAdministratorAsync resolves the concrete UserService, so AsSelf must stay.
containerBuilder.RegisterType<UserService>().AsSelf().As<IUserService>().InstancePerLifetimeScope();
containerBuilder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
containerBuilder.RegisterType<UserCacheService>().SingleInstance();
containerBuilder.RegisterType<UserLogService>().SingleInstance();
containerBuilder.RegisterType<LeaveService>().SingleInstance();
containerBuilder.RegisterType<LeaveDatabase>().SingleInstance();
containerBuilder.RegisterType<LeaveTypeDatabase>().SingleInstance();
containerBuilder.RegisterType<AllowedLeaveDatabase>().SingleInstance();
containerBuilder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
containerBuilder.RegisterType<NotificationService>().SingleInstance();
containerBuilder.RegisterType<TagCombinationListDatabase>().SingleInstance();
containerBuilder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
containerBuilder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
containerBuilder.RegisterType<NotificationsSettings>().SingleInstance();
containerBuilder.RegisterType<AdInfoService>().SingleInstance();
containerBuilder.RegisterType<ProjectsService>().SingleInstance();
containerBuilder.RegisterType<TagsService>().SingleInstance();
containerBuilder.RegisterType<UserRestrictions>().SingleInstance();
containerBuilder.RegisterType<TeamIndexingService>().SingleInstance();
containerBuilder.RegisterType<ServerLicenses>().SingleInstance();
containerBuilder.RegisterType<AllowedOperationsProvider>().SingleInstance();
containerBuilder.RegisterType<AuthenticatedUserProvider>().InstancePerLifetimeScope();
containerBuilder.RegisterType<AuthorizationService>().InstancePerLifetimeScope();
containerBuilder.RegisterType<NotificationPublisher>().InstancePerLifetimeScope();
containerBuilder.RegisterType<FcmPushClient>().InstancePerLifetimeScope();
// On Windows the real account directory is used; elsewhere the JSON-file finder is used.
if (OperatingSystem.IsWindows())
    containerBuilder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
else
    containerBuilder.RegisterType<DirectoryUserFinder>().As<IWindowsUserFinder>().SingleInstance();
// Built ahead of the host, so the schema exists before the host starts and before the
// first-administrator check reads users.
var container = containerBuilder.Build();
container.Resolve<DbWorker>().ApplySchema();

// Host services go into a child scope of this container, so the container's singletons are the
// ones the requests use.
builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container));
builder.Services.UseAutofacKeyRepository(container);
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<IAuthorizationTokenAccessor, HttpAuthorizationTokenAccessor>();
builder.Services.AddScoped<IUris, Uris>();
builder.Services.AddScoped<IUserAccessor, HttpUserAccessor>();
// Unauthorized responses link to this path; the tests expect an href ending in /api/token.
builder.Services.Configure<RopcgOptions>(options => options.TokenPath = "/api/token");
// Only the authorization policy and UI requests authenticate, so a UI request that needs no user
// stays anonymous.
AppContext.SetSwitch("Microsoft.AspNetCore.Authentication.SuppressAutoDefaultScheme", true);
// Requests that need a user and have none are challenged by the bearer handler, which gives a 401
// with a Bearer WWW-Authenticate header.
builder.Services.AddAuthentication(options => options.DefaultChallengeScheme = BearerAuthenticationHandler.SchemeName)
    .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, BearerAuthenticationHandler>(BearerAuthenticationHandler.SchemeName, null);
// The policy names the bearer scheme itself because no default authenticate scheme is set.
builder.Services.AddAuthorization(options =>
    options.DefaultPolicy = new AuthorizationPolicyBuilder(BearerAuthenticationHandler.SchemeName).RequireAuthenticatedUser().Build());
builder.Services.AddControllers(options => options.Filters.Add<AuthorizationExceptionFilter>()).AddNewtonsoftJson();

var app = builder.Build();
// Set after Build and before the first-administrator step, so that step can already log.
ApplicationLog.Logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Server");
// Runs before app.Run, so the administrator exists before the first request.
await CreateFirstAdministratorAsync(app);

// Routing comes first so that the middlewares after it can see the chosen endpoint.
app.UseRouting();
// Added first, so it wraps RopcgMiddleware and sees that middleware's response.
app.UseMiddleware<RopcgResponseMiddleware>();
app.UseMiddleware<RopcgMiddleware>();
app.UseAuthentication();
// UseUi sits between authentication and authorization. Moving it changes which UI requests carry a
// user.
app.UseUi();
app.UseAuthorization();
app.MapControllers();
app.Run();

/// <summary>
/// On a database that holds no user, creates the user that the settings Administrator:Username (an
/// e-mail address) and Administrator:Password name, unlocked and in the server role Administrators.
/// </summary>
static async Task CreateFirstAdministratorAsync(WebApplication app)
{
    // Both settings must be present. An empty string is not null, so it still passes.
    if (app.Configuration["Administrator:Username"] is not { } username || app.Configuration["Administrator:Password"] is not { } password)
        return;

    // UserService lives per lifetime scope, so it needs a scope. The scope is disposed
    // asynchronously at the end.
    await using var scope = app.Services.CreateAsyncScope();
    // Any stored user stops the step, so restarts on the same database never add a second
    // administrator.
    if ((await scope.ServiceProvider.GetRequiredService<IUserDatabase>().GetAllIdsAsync(CancellationToken.None)).Length != 0)
        return;

    var userService = scope.ServiceProvider.GetRequiredService<UserService>();
    var tokenGenerator = scope.ServiceProvider.GetRequiredService<TokenGenerator>();
    // The same secret locks the user at creation and is passed again to unlock it. Both calls must
    // get this value.
    var activationSecret = tokenGenerator.Generate();
    await userService.CreateUserAsync(userService.CreateUserSource(username, username, lockSecret: activationSecret), CancellationToken.None);
    var administrator = await userService.UnlockUserAsync(
        userService.CreateUserSource(username, username, password, tokenGenerator.Generate(), tokenGenerator.Generate(), activationSecret), CancellationToken.None);
    // If UnlockUserAsync returns null, reading .Id throws NullReferenceException and startup
    // fails.
    await scope.ServiceProvider.GetRequiredService<ServerRoleDatabase>().AddUserToServerRoleAsync(ServerRoleDatabase.Administrators, administrator!.Id, CancellationToken.None);
}

public partial class Program;
