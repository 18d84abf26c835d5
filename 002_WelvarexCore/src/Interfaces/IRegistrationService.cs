/*
 * Opens a registration session against a given host and port.
 */
using Welvarex.Core.DTOs;

namespace Welvarex.Core.Interfaces;

public interface IRegistrationService
{
    Task<IRegistrationSession> OpenAsync(string host, int port, CancellationToken cancellationToken);
}
