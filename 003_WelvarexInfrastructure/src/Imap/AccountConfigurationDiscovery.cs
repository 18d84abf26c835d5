using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Core.ValueObjects;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Finds the mail servers for an email address without any configuration: a built-in list
/// of popular providers, then the autoconfig files most providers publish for Thunderbird
/// (<c>https://autoconfig.example.com/mail/config-v1.1.xml</c>,
/// <c>https://example.com/.well-known/autoconfig/mail/...</c> and the clearing house
/// <c>https://autoconfig.thunderbird.net/v1.1/example.com</c>), then a name guess
/// (<c>imap.example.com</c> / <c>smtp.example.com</c>) verified by DNS resolution.
/// </summary>
public sealed partial class AccountConfigurationDiscovery : IAccountConfigurationDiscovery
{
    /// <summary>
    /// Servers of widely used providers that happen not to publish autoconfig documents
    /// (or publish invalid ones) - keyed by lowercase mail domain.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DiscoveredSettings> WellKnown =
        new Dictionary<string, DiscoveredSettings>(StringComparer.OrdinalIgnoreCase)
        {
            ["gmail.com"] = Known("imap.gmail.com", "smtp.gmail.com", ConnectionSecurity.StartTls, 587),
            ["googlemail.com"] = Known("imap.gmail.com", "smtp.gmail.com", ConnectionSecurity.StartTls, 587),
            ["outlook.com"] = Known("outlook.office365.com", "smtp.office365.com", ConnectionSecurity.StartTls, 587),
            ["hotmail.com"] = Known("outlook.office365.com", "smtp.office365.com", ConnectionSecurity.StartTls, 587),
            ["live.com"] = Known("outlook.office365.com", "smtp.office365.com", ConnectionSecurity.StartTls, 587),
            ["yahoo.com"] = Known("imap.mail.yahoo.com", "smtp.mail.yahoo.com", ConnectionSecurity.StartTls, 587),
            ["icloud.com"] = Known("imap.mail.me.com", "smtp.mail.me.com", ConnectionSecurity.StartTls, 587),
            ["me.com"] = Known("imap.mail.me.com", "smtp.mail.me.com", ConnectionSecurity.StartTls, 587),
            ["yandex.ru"] = Known("imap.yandex.ru", "smtp.yandex.ru", ConnectionSecurity.Ssl, 465),
            ["mail.ru"] = Known("imap.mail.ru", "smtp.mail.ru", ConnectionSecurity.Ssl, 465),
        };

    private readonly HttpClient _http;

    public AccountConfigurationDiscovery(HttpClient http) => _http = http;

    /// <summary>
    /// Applied to the lowercased domain because the pattern has no IgnoreCase. It needs two or more
    /// labels of 1 to 63 letters, digits or inner hyphens, so a bare "localhost" is rejected. Only
    /// matching domains are built into URLs and host names.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9]([a-z0-9\-]{0,61}[a-z0-9])?(\.[a-z0-9]([a-z0-9\-]{0,61}[a-z0-9])?)+$",
        RegexOptions.CultureInvariant)]
    private static partial Regex DomainRegex();

    /// <summary>
    /// IMAP is always 993 with SSL. Every WellKnown entry passes the SMTP security and port
    /// explicitly, so these defaults only matter for new calls.
    /// </summary>
    private static DiscoveredSettings Known(string imap, string smtp,
        ConnectionSecurity smtpSecurity = ConnectionSecurity.StartTls, int smtpPort = 587) =>
        new(new ServerEndpoint(imap, 993, ConnectionSecurity.Ssl),
            new ServerEndpoint(smtp, smtpPort, smtpSecurity), "%EMAILADDRESS%",
            "built-in provider list");

    public async Task<DiscoveredSettings?> DiscoverAsync(string email, CancellationToken cancellationToken)
    {
        if (!EmailAddress.TryParse(email, out var parsed))
        {
            return null;
        }

        var domain = parsed.Domain.ToLowerInvariant();
        if (!DomainRegex().IsMatch(domain))
        {
            return null;
        }

        // Checked before any network request, so these domains never reach autoconfig or DNS.
        if (WellKnown.TryGetValue(domain, out var known))
        {
            return known;
        }

        // Tried in this order and the first usable document wins, so the provider's own files take
        // precedence over the clearing house. The address is escaped because it goes into a query
        // string.
        string[] autoconfigUrls =
        [
            // The provider itself: autoconfig.<domain> and <domain>/.well-known/autoconfig
            $"https://autoconfig.{domain}/mail/config-v1.1.xml?emailaddress={Uri.EscapeDataString(parsed.Address)}",
            $"https://{domain}/.well-known/autoconfig/mail/config-v1.1.xml?emailaddress={Uri.EscapeDataString(parsed.Address)}",
            // Mozilla's clearing house knows most configured providers
            $"https://autoconfig.thunderbird.net/v1.1/{domain}",
        ];

        foreach (var url in autoconfigUrls)
        {
            var xml = await TryDownloadAsync(url, cancellationToken).ConfigureAwait(false);
            if (xml is null)
            {
                continue;
            }

            // The source label is the URL's host, e.g. "autoconfig (autoconfig.example.com)". A
            // document without a usable IMAP server falls through to the next URL.
            var settings = ParseAutoconfig(xml, parsed.Address, new Uri(url).Host);
            if (settings is not null)
            {
                return settings;
            }
        }

        return await GuessAsync(domain, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Downloads an autoconfig document; null on not-found, too-big or network error.</summary>
    private async Task<string?> TryDownloadAsync(string url, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Six seconds per source, so the three sources can add up to about 18 seconds before
            // the DNS guess.
            timeout.CancelAfter(TimeSpan.FromSeconds(6));

            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead,
                timeout.Token).ConfigureAwait(false);
            // A declared length above 256 KiB (262,144 bytes) is rejected before the body is read.
            if (response.StatusCode != HttpStatusCode.OK ||
                response.Content.Headers.ContentLength > 256 * 1024)
            {
                return null;
            }

            return await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or OperationCanceledException
            && !ct.IsCancellationRequested)
        {
            // The filter lets the caller's cancellation propagate; only the local timeout and
            // network errors become null.
            return null; // not found / timed out / unresolvable host - try the next source
        }
    }

    /// <summary>
    /// Parses a Thunderbird autoconfig document: the first IMAP <c>incomingServer</c> and
    /// SMTP <c>outgoingServer</c> with a host, a port and an encrypted socket type. In host
    /// names, <c>%EMAILDOMAIN%</c> becomes the account's domain.
    /// </summary>
    public static DiscoveredSettings? ParseAutoconfig(string xml, string emailAddress, string source)
    {
        XDocument document;
        try
        {
            // With DTDs prohibited, a document containing a DOCTYPE throws XmlException and yields
            // null, and no external resources are resolved.
            using var reader = XmlReader.Create(new StringReader(xml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            document = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            return null;
        }

        var provider = document.Root?.Element("emailProvider");
        if (provider is null)
        {
            return null;
        }

        var imap = ReadServer(provider, "incomingServer", "imap", emailAddress);
        // SMTP is optional: a null here still produces settings, just without an outgoing server.
        var smtp = ReadServer(provider, "outgoingServer", "smtp", emailAddress);
        if (imap is null)
        {
            return null; // IMAP is required; an SMTP-only document is useless here
        }

        // Taken raw from the first IMAP incomingServer; placeholders are not expanded and it is
        // null when absent.
        var username = provider.Elements("incomingServer")
            .FirstOrDefault(e => (string?)e.Attribute("type") == "imap")?.Element("username")?.Value;

        return new DiscoveredSettings(imap, smtp, username, $"autoconfig ({source})");
    }

    private static ServerEndpoint? ReadServer(XElement provider, string elementName, string type,
        string email)
    {
        // Tried in document order; the first with a host, a numeric port and SSL or STARTTLS wins.
        foreach (var element in provider.Elements(elementName)
                     .Where(e => (string?)e.Attribute("type") == type))
        {
            var host = element.Element("hostname")?.Value.Trim();
            if (string.IsNullOrEmpty(host))
            {
                continue;
            }

            if (!int.TryParse(element.Element("port")?.Value, out var port))
            {
                continue;
            }

            var domain = email[(email.LastIndexOf('@') + 1)..];
            host = host.Replace("%EMAILDOMAIN%", domain, StringComparison.OrdinalIgnoreCase);

            // A missing or unrecognized socketType counts as Plain and is skipped below.
            var security = element.Element("socketType")?.Value.Trim().ToUpperInvariant() switch
            {
                "SSL" => ConnectionSecurity.Ssl,
                "STARTTLS" => ConnectionSecurity.StartTls,
                _ => ConnectionSecurity.Plain,
            };
            if (security == ConnectionSecurity.Plain)
            {
                // Plaintext mail servers are never the right answer for a new account.
                continue;
            }

            return new ServerEndpoint(host, port, security);
        }

        return null;
    }

    /// <summary>
    /// Last resort: <c>imap.&lt;domain&gt;</c>/<c>smtp.&lt;domain&gt;</c>, kept only if they
    /// resolve - a wrong guess would just make the next connection attempt fail slowly.
    /// </summary>
    private static async Task<DiscoveredSettings?> GuessAsync(string domain, CancellationToken ct)
    {
        var imapHost = "imap." + domain;
        var smtpHost = "smtp." + domain;

        // Without a resolving IMAP host there is nothing to offer; SMTP becomes null if it does
        // not resolve.
        if (!await Resolves(imapHost, ct).ConfigureAwait(false))
        {
            return null;
        }

        var smtp = await Resolves(smtpHost, ct).ConfigureAwait(false)
            ? new ServerEndpoint(smtpHost, 587, ConnectionSecurity.StartTls)
            : null;

        return new DiscoveredSettings(new ServerEndpoint(imapHost, 993, ConnectionSecurity.Ssl), smtp,
            "%EMAILADDRESS%", "guess (imap./smtp. host names)");
    }

    private static async Task<bool> Resolves(string host, CancellationToken ct)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            // An empty address list counts as not resolving; the caller's cancellation still
            // propagates.
            return addresses.Length > 0;
        }
        catch (Exception exception) when (exception is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return false;
        }
    }

}
