namespace Oblatix.ManicTime.Server.Auth;

/// <summary>
/// Signs users of this server in; the ManicTimeUser it answers carries the stored user in Name.
/// </summary>
public interface IAuthProvider
{
}
