/*
 * Two-step password recovery addressed by host, port and login: StartAsync begins it, and
 * FinishAsync passes the chosen RecoveryMethod, the code and the new password.
 */
using Welvarex.Core.DTOs;

namespace Welvarex.Core.Interfaces;

public interface IPasswordRecoveryService
{
    Task<SecurityResult> StartAsync(string host, int port, string login, CancellationToken cancellationToken);
    Task<SecurityResult> FinishAsync(string host, int port, string login, RecoveryMethod method, string code, string newPassword, CancellationToken cancellationToken);
}
