namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS domain the machine's accounts belong to (the machine name when it is in no domain).
    /// </summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
