namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The operations the request's user may do.
/// </summary>
public class AuthorizationToken
{
    private readonly IReadOnlySet<Operation> _operations;

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        _operations = operations.ToHashSet();
    }

    public static AuthorizationToken NotSet { get; } = new([]);

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    /// <summary>
    /// Throws UnauthorizedAccessException, which the server answers with 403, when the operation is
    /// not allowed.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
    }
}
