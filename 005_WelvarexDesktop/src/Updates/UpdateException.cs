namespace Welvarex.Desktop.Updates;

/// <summary>An update step failed with a user-facing reason.</summary>
public sealed class UpdateException(string message, Exception? inner = null)
    : Exception(message, inner);
