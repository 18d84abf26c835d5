/*
 * Chooses the FMPX or IMAP connection tester by the account's protocol and passes every argument
 * through unchanged.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Imap;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>Sends the guided connection test to the protocol the account uses.</summary>
public sealed class RoutingConnectionTester : IAccountConnectionTester
{
    private readonly AccountConnectionTester _imap;
    private readonly FmpxAccountConnectionTester _fmpx;

    public RoutingConnectionTester(AccountConnectionTester imap, FmpxAccountConnectionTester fmpx)
    {
        _imap = imap;
        _fmpx = fmpx;
    }

    /// <summary>
    /// Any protocol other than Fmpx goes to the IMAP tester, which also receives the one-time code.
    /// </summary>
    public Task<ConnectionTestReport> TestAsync(Account account, string secret, CancellationToken cancellationToken, string? oneTimeCode = null)
        => account.Protocol == AccountProtocol.Fmpx
            ? _fmpx.TestAsync(account, secret, cancellationToken, oneTimeCode)
            : _imap.TestAsync(account, secret, cancellationToken, oneTimeCode);
}
