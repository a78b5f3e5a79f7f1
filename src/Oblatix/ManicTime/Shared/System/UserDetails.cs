/*
 * Name is a read-only alias of DisplayName.
 */
namespace Oblatix.ManicTime.Shared.System;

public class UserDetails
{
    public string? DisplayName { get; set; }

    public string? Name => DisplayName;
}
