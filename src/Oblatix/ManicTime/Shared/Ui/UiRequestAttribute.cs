namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Marks a request type that the UI sends; Access tells whether it needs a signed-in user.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAccess Access { get; set; } = UiRequestAccess.User;
}

public enum UiRequestAccess
{
    None,
    User
}
