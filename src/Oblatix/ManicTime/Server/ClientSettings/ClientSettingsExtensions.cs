using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings;

public static class ClientSettingsExtensions
{
    /// <summary>
    /// The global client settings; a server that stores none has an empty Licensing section.
    /// </summary>
    public static ClientSettingsDto? DeserializeGlobal(this ClientSettingsContent content)
    {
        return content.Json == null ? new ClientSettingsDto { Licensing = new() } : JsonConvert.DeserializeObject<ClientSettingsDto>(content.Json);
    }
}
