/*
 * The operations an authorization token may grant; administrators hold all four.
 */
namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    CreateSetup,
    EditTimelines,
    ViewUsers
}
