/*
 * An asynchronously disposable registration session: read info, start a registration from a
 * request, then query its status by a registrationId string.
 */
using Welvarex.Core.DTOs;

namespace Welvarex.Core.Interfaces;

public interface IRegistrationSession : IAsyncDisposable
{
    Task<RegistrationInfo> InfoAsync(CancellationToken cancellationToken);
    Task<RegistrationOrder> StartAsync(RegistrationRequest request, CancellationToken cancellationToken);
    Task<RegistrationOrder> StatusAsync(string registrationId, CancellationToken cancellationToken);
}
