// Stand-in for the FMPX server (the vendor's own server, which can't be had): what it keeps, in
// memory only, and the users.json it is seeded from.
using Welvarex.Infrastructure.Fmpx;

namespace FmpxStandIn;

sealed class User(string login, ulong id)
{
    public string Login { get; } = login;
    public ulong Id { get; } = id;
    public string LocalPart => Login[..Login.IndexOf('@')];
    public string Domain => Login[(Login.IndexOf('@') + 1)..];

    public string Password = "";
    public string RecoveryEmail = "";
    /// <summary>When the domain's term ends, as this user's domain reports it (users.json "domainDaysLeft").</summary>
    public DateTimeOffset DomainExpiry = DateTimeOffset.UtcNow.AddDays(365);
    public bool RecoveryVerified;
    public byte[]? Totp;
    public byte[]? PendingTotp;
    public List<string> RecoveryCodes = [];
    /// <summary>Device uuid to the public key (SPKI) its password sign-in presented.</summary>
    public readonly Dictionary<string, byte[]> Devices = new();

    /// <summary>Mail with its attachment bytes, beside the change log whose 1-based index is the cursor.</summary>
    public readonly List<(FmpxMessage Message, List<byte[]> Files)> Mail = [];
    public readonly List<FmpxChange> Log = [];
    public readonly Dictionary<string, uint> UidNext = new();
    /// <summary>Outbox items by the client's message id, and the times of sent messages for the limits.</summary>
    public readonly Dictionary<string, (FmpxOutboxSubmitResult Result, FmpxOutboxStatus Status)> Outbox = new();
    public readonly List<DateTimeOffset> SentAt = [];

    public PendingCode? RecoveryChange;
    public PendingCode? OldAddressCode;
    public PendingCode? PasswordReset;
}

/// <summary>A code a real server would e-mail: printed on the console instead.</summary>
sealed class PendingCode(string address, string code)
{
    public string Address { get; } = address;
    public string Code { get; } = code;
    public DateTimeOffset Expires { get; } = DateTimeOffset.UtcNow.AddMinutes(15);
    public int Attempts;
}

sealed class Conn(Stream stream, string ip)
{
    private readonly SemaphoreSlim _write = new(1, 1);
    public string Ip { get; } = ip;
    /// <summary>Uploads in progress, by the stream id their AttachBegin opened.</summary>
    public readonly Dictionary<uint, Upload> Uploads = new();

    public async Task SendAsync(FmpxFrame frame)
    {
        await _write.WaitAsync().ConfigureAwait(false);
        try
        {
            await frame.WriteAsync(stream, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or NotSupportedException)
        {
            // The peer is gone; its read loop ends the connection.
        }
        finally
        {
            _write.Release();
        }
    }
}

sealed record Session(uint Ctx, string Id, User User, string Device, Conn Conn);

sealed record Push(Conn To, FmpxFrame Frame);

sealed class Upload(User user, string name, string type, ulong size)
{
    public User User { get; } = user;
    public string Name { get; } = name;
    public string Type { get; } = type;
    public ulong Size { get; } = size;
    public MemoryStream Data { get; } = new();
}

sealed class Token(User user, string device)
{
    public User User { get; } = user;
    public string Device { get; } = device;
    /// <summary>Why the token no longer signs in (password_changed, device_revoked); null while good.</summary>
    public string? Revoked;
}

sealed class Approval
{
    public required uint Id { get; init; }
    public required User User { get; init; }
    public required string Device { get; init; }
    public required string DeviceName { get; init; }
    public required string Platform { get; init; }
    public required string Ip { get; init; }
    public required string Code { get; init; }
    public long CreatedMs { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public long ExpiresMs => CreatedMs + 120_000;
    public bool Decided;
}

/// <summary>A payment order: a plan purchase or a domain renewal. Paid only through the control file.</summary>
sealed record Order(string Id, User User, string Kind, string Plan, string Crid, long Amount, long CreatedMs)
{
    public long ExpiresMs => CreatedMs + 30 * 60_000;
}

sealed record Registration(string Id, string Address, string Password, string PersonalEmail, FmpxRegisterPlan Plan, long ExpiresUnix);

sealed record SeedFile(string[] Domains, SeedUser[] Users);
sealed record SeedUser(string Login, string Password, string? RecoveryEmail, SeedMail[]? Inbox, int? DomainDaysLeft);
sealed record SeedMail(string From, string Subject, string Text, SeedAttachment[]? Attachments);
sealed record SeedAttachment(string Name, string Type, string Text);
