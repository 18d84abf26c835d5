/*
 * Enumerations for mail accounts, connections, messages, the outbox, folders, sorting and
 * connection tests. Many members are aliases: an alias has the same underlying value as its
 * target, so the two compare equal and cannot both appear as case labels in one switch.
 */
namespace Welvarex.Core.Enums;

public enum AccountProtocol { Imap, Fmpx, Welvarex = Fmpx, FmpxServer = Fmpx }
public enum AuthenticationKind { Password, OAuth2 }
public enum ConnectionSecurity { None, SslTls, StartTls, Plain = None, Ssl = SslTls, Tls = SslTls }
public enum ConnectionStatus
{
    Offline, Connecting, Online, Error, Reconnecting, AuthFailed, Authenticating,
    Connected = Online, Failed = Error
}
/// <summary>
/// Each flag takes its own bit, so a message's flags combine with bitwise OR; Seen | Answered is 1
/// | 4 = 5, and None (0) means no flag is set.
/// </summary>
[Flags]
public enum MessageFlags
{
    None = 0,
    Seen = 1 << 0,
    Flagged = 1 << 1,
    Answered = 1 << 2,
    Draft = 1 << 3,
    Deleted = 1 << 4,
    Forwarded = 1 << 5,
    Read = Seen
}
public enum ComposeKind { New, Reply, ReplyAll, Forward }
public enum LogLevelKind { Debug, Info, Warning, Error }
public enum ToastKind { Info, Success, Warning, Error }
/// <summary>
/// One lifecycle for the outbox: Pending (queued) → Sending → Sent, or back to RetryScheduled on a
/// passing failure, or Failed once retries are spent. Stored as INTEGER.
/// </summary>
public enum OutboxState
{
    Pending, Sending, Sent, Failed, RetryScheduled, NeedsReview, Cancelled,
    /// <summary>
    /// These names only rename states; Retry and Retrying are both RetryScheduled (4), and Dead is
    /// Failed (3).
    /// </summary>
    Queued = Pending, Succeeded = Sent, Retry = RetryScheduled, Retrying = RetryScheduled, Dead = Failed
}
/// <summary>
/// Normal and Unknown equal Custom (0), so a default FolderRole value reads as Custom.
/// </summary>
public enum FolderRole { Custom, Inbox, Sent, Drafts, Archive, Spam, Trash, Normal = Custom, Unknown = Custom }
public enum OAuthProviderKind { None, Google, Microsoft }
public enum MessageSortOrder
{
    Newest, Oldest, Sender, Subject, Importance,
    DateDescending = Newest, DateNewest = Newest, DateAscending = Oldest, DateOldest = Oldest,
    SenderAscending = Sender, SubjectAscending = Subject, ImportanceDescending = Importance
}
public enum MessageImportance { Low, Normal, High }
public enum MessageReadFilter { All, Unread, Read, UnreadOnly = Unread }
public enum ConnectionTestStep
{
    ImapConnect,
    ImapTls,
    ImapAuthentication,
    ImapFolders,
    SmtpConnect,
    SmtpTls,
    SmtpAuthentication,
    FmpxConnect,
    FmpxHandshake,
    FmpxAuthentication,
    FetchingFolders,
    ImapEncryption = ImapTls,
    ImapSecurity = ImapTls,
    ImapAuthenticate = ImapAuthentication,
    SmtpEncryption = SmtpTls,
    SmtpSecurity = SmtpTls,
    SmtpAuthenticate = SmtpAuthentication,
    WelvarexConnect = FmpxConnect,
    WelvarexHandshake = FmpxHandshake,
    Connecting = FmpxConnect,
    /// <summary>
    /// Connecting and Authenticating alias the Fmpx steps, not the IMAP or SMTP ones.
    /// </summary>
    Authenticating = FmpxHandshake
}
