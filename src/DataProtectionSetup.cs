/*
 * On non-Windows hosts, adds ASP.NET Core data protection with its key XML passed to the
 * repository without framework encryption, stored through a SecureStringXmlRepository resolved
 * from the Autofac container; on Windows, nothing is registered.
 */
using Autofac;
using Oblatix.ManicTime.Server.DataProtection;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using System;

internal static class DataProtectionSetup
{
    public static void UseAutofacKeyRepository(this IServiceCollection self, IContainer container)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        self.AddDataProtection()
            .AddKeyManagementOptions(options =>
            {
                options.XmlEncryptor = new NullXmlEncryptor();
                // This lambda runs when the key management options are first built, not during
                // this call, so the container must be able to supply the repository by then.
                options.XmlRepository = container.Resolve<SecureStringXmlRepository>();
            });
    }
}
