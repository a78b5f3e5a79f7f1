namespace Oblatix.ManicTime.Shared;

/// <summary>
/// An operation that cannot be done on the data as it is.
/// </summary>
public class OperationValidationException(string message) : Exception(message);
