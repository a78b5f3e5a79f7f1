// Stand-in for the Windows account directory (Active Directory and the machine's accounts), which
// machines that are not Windows do not have. It finds accounts in the JSON file at the setting
// WindowsDirectory:Path: an array of { securityId, domain, userName, displayName, firstName,
// lastName, nickname }.
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

internal class DirectoryUserFinder : IWindowsUserFinder
{
    private record Account(string SecurityId, string Domain, string UserName, string? DisplayName, string? FirstName, string? LastName, string? Nickname);

    private readonly IConfiguration _configuration;

    public DirectoryUserFinder(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    private Account[] ReadAccounts()
    {
        var path = _configuration["WindowsDirectory:Path"];
        return path == null || !File.Exists(path) ? [] : JsonConvert.DeserializeObject<Account[]>(File.ReadAllText(path)) ?? [];
    }

    private WindowsUser? Create(Account? account)
    {
        return account == null ? null : new WindowsUser(account.SecurityId, account.Domain + "\\" + account.UserName, GetDisplayNameAsync);
    }

    public WindowsUser? Find(string username)
    {
        var windowsUsername = username.Contains('\\') || username.Contains('@') ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
        var parts = windowsUsername.Contains('\\') ? windowsUsername.Split('\\', 2) : windowsUsername.Split('@', 2).Reverse().ToArray();
        return Create(ReadAccounts().FirstOrDefault(account =>
            account.Domain.Equals(parts[0], StringComparison.OrdinalIgnoreCase) && account.UserName.Equals(parts[1], StringComparison.OrdinalIgnoreCase)));
    }

    public WindowsUser? FindBySecurityId(string securityIdentifier)
    {
        return Create(ReadAccounts().FirstOrDefault(account => account.SecurityId == securityIdentifier));
    }

    private Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        return Task.FromResult(ReadAccounts().FirstOrDefault(account => account.SecurityId == securityIdentifier)?.DisplayName);
    }

    public Task<WindowsUserName?> FindUserNameAsync(IUserSource source, CancellationToken cancellationToken)
    {
        var account = ReadAccounts().FirstOrDefault(account => account.SecurityId == source.UserKey);
        return Task.FromResult(account == null ? null : new WindowsUserName(account.UserName, account.Domain, account.FirstName, account.LastName, account.Nickname));
    }
}
