namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Відкриває потік з'єднання із сервером.
/// </summary>
public interface IFmpxTransport
{
    /// <summary>
    /// Returns a raw byte stream; FMPX framing is left to whoever reads it.
    /// </summary>
    Task<Stream> OpenAsync(string host, int port, CancellationToken cancellationToken);
}
