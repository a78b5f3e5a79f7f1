/*
 * Holds the request path on which RopcgMiddleware answers token requests, matched ordinally.
 */
namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg
{
    public class RopcgOptions
    {
        public string TokenPath { get; set; }
    }
}
