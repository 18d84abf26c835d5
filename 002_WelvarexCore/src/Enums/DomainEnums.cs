namespace Welvarex.Core.Enums;

public enum AccountProtocol { Imap, Fmpx }
public enum AuthenticationKind { Password, OAuth2 }
/// <summary>
/// None is the first member, so an unset ConnectionSecurity means no encryption.
/// </summary>
public enum ConnectionSecurity { None, SslTls, StartTls }
public enum ConnectionStatus { Offline, Connecting, Online, Error }
/// <summary>
/// Each flag holds its own bit, so one message can carry several at once. Test them with bitwise
/// checks, not equality.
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
    Forwarded = 1 << 5
}
public enum ComposeKind { New, Reply, ReplyAll, Forward }
public enum LogLevelKind { Debug, Info, Warning, Error }
public enum ToastKind { Info, Success, Warning, Error }
public enum OutboxState { Pending, Sending, Sent, Failed, RetryScheduled }
public enum FolderRole { Custom, Inbox, Sent, Drafts, Archive, Spam, Trash }
public enum OAuthProviderKind { None, Google, Microsoft }
public enum MessageSortOrder { Newest, Oldest, Sender, Subject, Importance }
public enum MessageImportance { Low, Normal, High }
public enum MessageReadFilter { All, Unread, Read }
/// <summary>
/// Numeric values follow declaration order, so inserting a step shifts every later one.
/// </summary>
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
    FmpxAuthentication
}
