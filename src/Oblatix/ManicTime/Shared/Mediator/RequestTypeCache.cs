using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The request types marked [UiRequest] in the loaded assemblies, by type name.
/// </summary>
public class RequestTypeCache
{
    private readonly Lazy<Dictionary<string, Type>> _types = new(() => AppDomain.CurrentDomain.GetAssemblies()
        .Where(assembly => !assembly.IsDynamic)
        .SelectMany(assembly => assembly.GetTypes())
        .Where(type => type.IsDefined(typeof(UiRequestAttribute), false))
        .ToDictionary(type => type.Name));

    public Type? GetType(string name) => _types.Value.GetValueOrDefault(name);
}
