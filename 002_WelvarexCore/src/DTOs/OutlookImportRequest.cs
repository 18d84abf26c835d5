/*
 * Positional records bundling data: an attachment with its local path, a log entry, and event
 * payloads for sync progress, new messages, folder, account, session, login-approval and
 * connection changes.
 */
using System;
using System.Collections.Generic;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;

namespace Welvarex.Core.DTOs;

public sealed record AttachmentContent(Attachment Attachment, string LocalPath);
public sealed record AppLogEntry(DateTime TimestampUtc, LogLevelKind Level, string Source, string Message);
public sealed record SyncProgressEvent(SyncProgress Progress);
public sealed record NewMessagesEvent(Guid AccountId, Guid FolderId, string AccountEmail, string FolderName, IReadOnlyList<Message> Messages, bool NotificationsEnabled);
public sealed record FolderChangedEvent(Guid AccountId, Guid FolderId);
/// <summary>
/// With no members, any two instances compare equal under record value equality.
/// </summary>
public sealed record AccountsChangedEvent;
public sealed record AccountSessionEndedEvent(Guid AccountId, string Email, string Reason, string Message);
public sealed record LoginApprovalRequestedEvent(LoginApprovalRequest Request);
/// <summary>
/// Detail is the empty string when the caller omits it.
/// </summary>
public sealed record ConnectionStatusEvent(Guid AccountId, ConnectionStatus Status, string Detail = "");
