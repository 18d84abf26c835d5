using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Stored password, read from the secure storage. <see cref="OAuth2AuthenticationProvider"/>
/// has no client id by default, but exists so the account model and connection settings
/// don't have to change when one is configured.
/// </summary>
public sealed class PasswordAuthenticationProvider : IAuthenticationProvider
{
    private readonly ISecureStorage _secrets;

    public PasswordAuthenticationProvider(ISecureStorage secrets) => _secrets = secrets;

    public AuthenticationKind Kind => AuthenticationKind.Password;

    public async Task<MailCredentials> GetCredentialsAsync(Account account, CancellationToken cancellationToken)
    {
        // A null or empty secret means nothing usable is stored; the message reaches the user
        // through ConnectionErrorTranslator.
        var secret = await _secrets.GetAsync(account.SecretKey).ConfigureAwait(false);
        if (string.IsNullOrEmpty(secret))
        {
            throw new AuthenticationFailedException(
                "The saved password for this account was not found in the system keychain. Re-enter it in Account Settings.");
        }
        return new MailCredentials(account.UserName, secret, IsOAuthToken: false);
    }
}

/// <summary>
/// Reserved for OAuth2 sign-in, which no account setup offers yet; it produces a
/// clear "not configured" failure instead of silently attempting a password connection.
/// </summary>
public sealed class OAuth2AuthenticationProvider : IAuthenticationProvider
{
    public AuthenticationKind Kind => AuthenticationKind.OAuth2;

    /// <summary>
    /// Always throws, at the call itself rather than as a faulted task; awaiting callers see the
    /// same NotConfiguredException either way.
    /// </summary>
    public Task<MailCredentials> GetCredentialsAsync(
        Account account, CancellationToken cancellationToken) =>
        throw new NotConfiguredException(
            $"OAuth2 sign-in for {account.OAuthProvider} requires an application registration with the provider. " +
            "Configure a client id and implement the token exchange in OAuth2AuthenticationProvider.");
}

/// <summary>Picks the provider that matches an account's <see cref="AuthenticationKind"/>.</summary>
public sealed class AuthenticationProviderSelector
{
    private readonly IReadOnlyDictionary<AuthenticationKind, IAuthenticationProvider> _providers;

    /// <summary>
    /// ToDictionary throws ArgumentException if two providers report the same Kind.
    /// </summary>
    public AuthenticationProviderSelector(IEnumerable<IAuthenticationProvider> providers) =>
        _providers = providers.ToDictionary(p => p.Kind);

    public Task<MailCredentials> GetCredentialsAsync(Account account, CancellationToken cancellationToken)
    {
        // A kind with no registered provider fails with a readable message instead of falling back
        // to another method.
        if (!_providers.TryGetValue(account.AuthKind, out var provider))
        {
            throw new NotConfiguredException($"Authentication method {account.AuthKind} is not supported.");
        }
        return provider.GetCredentialsAsync(account, cancellationToken);
    }
}
