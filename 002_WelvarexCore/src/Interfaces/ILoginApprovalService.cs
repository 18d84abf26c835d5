/*
 * Lists login approval requests for an account and sends an approve or deny decision for one,
 * named by its request id.
 */
using Welvarex.Core.DTOs;

namespace Welvarex.Core.Interfaces;

public interface ILoginApprovalService
{
    Task<IReadOnlyList<LoginApprovalRequest>> ListAsync(Guid accountId, CancellationToken cancellationToken);
    Task<SecurityResult> DecideAsync(Guid accountId, String requestId, Boolean approve, CancellationToken cancellationToken);
}
