namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Hashes passwords with ASP.NET Core Identity's hasher.
/// </summary>
public class PasswordHasher
{
    private readonly Microsoft.AspNetCore.Identity.PasswordHasher<object> _hasher = new();
    private readonly object _user = new();

    public string HashPassword(string password) => _hasher.HashPassword(_user, password);

    public bool VerifyHashedPassword(string? hashedPassword, string password)
    {
        return hashedPassword != null && _hasher.VerifyHashedPassword(_user, hashedPassword, password) != Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed;
    }
}
