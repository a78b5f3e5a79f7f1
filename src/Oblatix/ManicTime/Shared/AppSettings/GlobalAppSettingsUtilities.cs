using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsUtilities
{
    /// <summary>
    /// Checks that a deployment file is consistent: present (unless <paramref name="allowNull"/>),
    /// its server URL absolute and its data folder not blank. Throws InvalidOperationException
    /// when it is not.
    /// </summary>
    public static void Assert(DeploymentFileDto? content, bool allowNull = false)
    {
        if (content == null)
        {
            if (allowNull)
                return;
            throw new InvalidOperationException("Deployment content is missing.");
        }

        if (content.Server != null && !Uri.TryCreate(content.Server.Url, UriKind.Absolute, out _))
            throw new InvalidOperationException($"Server URL '{content.Server.Url}' is not an absolute URL.");

        if (content.Paths != null && string.IsNullOrWhiteSpace(content.Paths.DataDir))
            throw new InvalidOperationException("Data folder is blank.");
    }
}
