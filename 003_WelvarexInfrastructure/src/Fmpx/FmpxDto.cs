namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Стани домену.
/// </summary>
public enum FmpxDomainState
{
    /// <summary>
    /// An absent protobuf enum field decodes as zero and lands here.
    /// </summary>
    Unspecified = 0,
    /// <summary>Домен активний.</summary>
    Active = 1,
    /// <summary>Термін спливає.</summary>
    ExpiringSoon = 2,
    /// <summary>Прострочено.</summary>
    Expired = 3,
    Unknown = 4,
}

/// <summary>
/// Типи змін у <c>Ack</c>.
/// </summary>
public enum FmpxChangeType
{
    /// <summary>
    /// These values name the change kinds an Ack carries.
    /// </summary>
    Unspecified = 0,
    MailNew = 1,
    MailFlags = 2,
    MailExpunge = 3,
    MailboxReset = 4,
}
