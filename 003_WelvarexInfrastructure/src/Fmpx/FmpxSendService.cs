using System.Collections.Concurrent;
using System.IO;
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Fmpx;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Sending over FMPX:
///
///   1. upload each attachment,
///   2. submit the message to the server's outbox once, then watch the queue
///      item and report recipients that could not be reached.
/// </summary>
public sealed class FmpxSendService
{
    private readonly FmpxSessionManager _sessions;
    private readonly IEventBus? _events;
    /// <summary>
    /// Keyed by queue id; each entry is removed when its tracker ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _tracking = new();
    private readonly TimeSpan _pollInterval;
    private readonly int _maxPolls;

    public FmpxSendService(FmpxSessionManager sessions, IEventBus? events = null, TimeSpan? pollInterval = null, TimeSpan? trackFor = null)
    {
        _sessions = sessions;
        _events = events;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(4);
        // Polls = tracking time / interval, truncated, at least 1. With the defaults, 15 min / 4 s
        // = 225 polls; 10 s / 4 s = 2.5 gives 2.
        _maxPolls = (int)Math.Max(1, (trackFor ?? TimeSpan.FromMinutes(15)) / _pollInterval);
    }

    /// <summary>
    /// Submits the message and returns once the server's outbox accepted it, not
    /// once it was delivered.
    ///
    /// When an event bus is available, the queue item is then watched in the
    /// background (see <see cref="WhenTrackingIdleAsync"/>) until it is final or the
    /// tracking period ends, and the user is told when recipients failed.
    /// </summary>
    public async Task SendAsync(OutgoingMessage message, CancellationToken cancellationToken)
    {
        if (message.To.Count + message.Cc.Count + message.Bcc.Count == 0)
            throw new WelvarexException("Add at least one recipient.");

        var client = await _sessions.GetClientAsync(message.AccountId, cancellationToken).ConfigureAwait(false);

        // Uploads run one at a time. The ids keep the attachment order, and a failed upload throws
        // before anything is submitted.
        var uploads = new List<string>();
        foreach (var attachment in message.Attachments)
        {
            await using var file = File.OpenRead(attachment.FilePath);
            uploads.Add(await client.UploadAttachmentAsync(
                attachment.FileName, attachment.ContentType, file, file.Length, cancellationToken).ConfigureAwait(false));
        }

        // The id is the message id in "N" format, and From is sent empty.
        var submit = new FmpxOutboxSubmit(
            ClientMsgId: message.Id.ToString("N"),
            From: string.Empty,
            To: Bare(message.To),
            Cc: Bare(message.Cc),
            Bcc: Bare(message.Bcc),
            Subject: message.Subject,
            BodyText: message.TextBody ?? string.Empty,
            BodyHtml: message.HtmlBody ?? string.Empty,
            UploadIds: uploads,
            InReplyTo: message.InReplyTo ?? string.Empty,
            References: message.References);

        var queued = await client.SubmitOutboxAsync(submit, cancellationToken).ConfigureAwait(false);

        // Tracking needs the event bus, since that is its only way to report. A queue id is never
        // tracked twice. The tracker does not get the caller's token, so cancelling the send does
        // not stop it.
        if (_events is not null && !string.IsNullOrEmpty(queued.QueueId) && !_tracking.ContainsKey(queued.QueueId))
            _tracking[queued.QueueId] = Task.Run(() => TrackAsync(message.AccountId, queued.QueueId, message.Subject));
    }

    /// <summary>Whether every status tracker has finished, so an app closing now
    /// would not be cut short while telling the user about a failure.</summary>
    public Task WhenTrackingIdleAsync() => Task.WhenAll(_tracking.Values);

    private async Task TrackAsync(Guid accountId, string queueId, string subject)
    {
        try
        {
            // Each poll waits first, so the item is watched for at most polls × interval.
            for (var poll = 0; poll < _maxPolls; poll++)
            {
                await Task.Delay(_pollInterval).ConfigureAwait(false);
                try
                {
                    var client = await _sessions.GetClientAsync(accountId, CancellationToken.None).ConfigureAwait(false);
                    var status = await client.GetOutboxStatusAsync(queueId, CancellationToken.None).ConfigureAwait(false);
                    if (status.IsFinal)
                    {
                        Report(status, subject);
                        return;
                    }
                }
                catch (FmpxRemoteException ex) when (ex.Code == FmpxErrorCode.NotFound)
                {
                    // OperationCanceledException is not caught below, so it also ends tracking.
                    return; // The server forgot the item — nothing can be reported.
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // A momentary network hiccup: keep tracking, never crash the app over it.
                }
            }
        }
        finally
        {
            // Runs on every exit, so the map holds only live trackers and the same queue id can be
            // tracked again later.
            _tracking.TryRemove(queueId, out _);
        }
    }

    /// <summary>
    /// Only Partial and Failed produce a toast; other final states stay silent. _events is non-null
    /// because tracking starts only when a bus exists.
    /// </summary>
    private void Report(FmpxOutboxStatus status, string subject)
    {
        var name = string.IsNullOrWhiteSpace(subject) ? "(no subject)" : subject;
        switch (status.State)
        {
            case FmpxOutboxState.Partial:
                _events!.Publish(new ToastRequestedEvent(
                    ToastKind.Warning, "Some recipients did not receive the message", $"{name}: {Describe(status)}"));
                break;
            case FmpxOutboxState.Failed:
                _events!.Publish(new ToastRequestedEvent(
                    ToastKind.Error, "Message was not delivered", $"{name}: {Describe(status)}"));
                break;
        }
    }

    /// <summary>
    /// Lists failed or bounced recipients as "address (reason)", joined by commas. Without any, it
    /// uses LastError with underscores as spaces, then a generic text.
    /// </summary>
    internal static string Describe(FmpxOutboxStatus status)
    {
        var failed = status.Recipients
            .Where(r => r.State is FmpxRecipientState.Failed or FmpxRecipientState.Bounced)
            .Select(r => string.IsNullOrEmpty(r.Reason) ? r.Address : $"{r.Address} ({r.Reason})")
            .ToList();
        if (failed.Count > 0) return string.Join(", ", failed);
        if (!string.IsNullOrEmpty(status.LastError)) return status.LastError.Replace('_', ' ');
        return "the server could not deliver it.";
    }

    private static List<string> Bare(IEnumerable<Welvarex.Core.ValueObjects.EmailAddress> addresses)
        => addresses.Select(a => a.Address).ToList();
}
