namespace OfficeCli.Core;

/// <summary>
/// A user-facing error: Code is machine-readable, ValidValues lists what would have been accepted.
/// </summary>
public class CliException(string message) : Exception(message)
{
    public string? Code { get; init; }

    public string[]? ValidValues { get; init; }
}
