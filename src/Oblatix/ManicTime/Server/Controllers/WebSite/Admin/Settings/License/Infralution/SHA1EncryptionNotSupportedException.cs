/*
 * Exception type with the three usual constructors (none, message, or message plus inner
 * exception) and no members of its own.
 */
using System;


namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{

    public class SHA1EncryptionNotSupportedException : Exception
    {
        public SHA1EncryptionNotSupportedException()
        {
        }

        public SHA1EncryptionNotSupportedException(string message) : base(message)
        {
        }

        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
