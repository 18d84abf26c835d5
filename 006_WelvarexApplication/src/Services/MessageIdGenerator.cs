/*
 * Creates a random angle-bracketed Message-Id on the sender's domain, or a fixed fallback domain.
 */
namespace Welvarex.Application.Services;

public sealed class MessageIdGenerator
{
    public string Generate(string senderAddress)
    {
        var at = senderAddress.LastIndexOf('@');
        var domain = at >= 0 && at < senderAddress.Length - 1 ? senderAddress[(at + 1)..] : "welvarex.local";
        return $"<{Guid.NewGuid():N}@{domain}>";
    }
}
