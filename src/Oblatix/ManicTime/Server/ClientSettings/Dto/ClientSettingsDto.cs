namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    /// <summary>
    /// The server's licence, in the form TagPair.Parse reads.
    /// </summary>
    public string? License { get; set; }
}
