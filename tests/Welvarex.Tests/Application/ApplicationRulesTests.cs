/*
 * Checks the application-layer rules without storage or network: which outbox state steps are
 * allowed, how replies and forwards are addressed and quoted, how a search string splits into
 * structured filters and a full-text expression, how attachments are rated and renamed, and how
 * retry delays grow. Each test builds its inputs in memory and calls the service directly, so they
 * can run in any order.
 */
using Welvarex.Application.Services;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.ValueObjects;

namespace Welvarex.Tests.Application;

public class ApplicationRulesTests
{
    private static readonly Account Me = new() { Email = "me@example.com", DisplayName = "Me" };

    /// <summary>
    /// The source message has Ann as sender, our own address in To, Bob twice (once as "Bob" in
    /// Cc), and a subject with two reply prefixes in mixed case.
    /// </summary>
    private static Message Source() => new()
    {
        Subject = "RE: re: Plans",
        From = new EmailAddress("ann@example.com", "Ann"),
        To = [new EmailAddress("me@example.com"), new EmailAddress("bob@example.com")],
        Cc = [new EmailAddress("Bob@example.com"), new EmailAddress("cy@example.com")],
        MessageIdHeader = "<m1@example.com>",
    };

    [Fact]
    public void Outbox_refuses_steps_out_of_order()
    {
        var item = new OutboxItem { State = OutboxState.Sent };

        // Once an item is Sent it cannot go back to Sending, and an item that is Sending cannot be
        // cancelled.
        Assert.Throws<InvalidOutboxTransitionException>(() => OutboxStateMachine.Transition(item, OutboxState.Sending, DateTime.UtcNow));
        Assert.False(OutboxStateMachine.CanTransition(OutboxState.Sending, OutboxState.Cancelled));
    }

    [Fact]
    public void Reply_all_answers_the_sender_and_copies_the_rest_once()
    {
        var draft = new MessageComposer(new MessageIdGenerator()).Create(ComposeKind.ReplyAll, Me, Source(), "Hello\nthere");

        // "RE: re: " collapses into a single "Re: ".
        Assert.Equal("Re: Plans", draft.Message.Subject);
        Assert.Equal(["ann@example.com"], draft.Message.To.Select(a => a.Address));
        // Reply-all sends only to the sender. The other recipients move to Cc, our own address is
        // dropped, and Bob appears once although his two spellings differ in case.
        Assert.Equal(["bob@example.com", "cy@example.com"], draft.Message.Cc.Select(a => a.Address));
        Assert.Equal("<m1@example.com>", draft.Message.InReplyTo);
        // Each line of the quoted body gets a "> " prefix.
        Assert.Contains("> Hello\n> there", draft.EditorText);
    }

    [Fact]
    public void Reply_to_own_message_goes_to_its_recipients_and_forward_has_none()
    {
        var composer = new MessageComposer(new MessageIdGenerator());
        var own = Source();
        // The sender differs from Me only in case, yet the message still counts as our own.
        own.From = new EmailAddress("ME@example.com");

        // A plain reply to our own message goes to its To list minus us, which leaves only Bob; Cc
        // is not added.
        Assert.Equal(["bob@example.com"], composer.Create(ComposeKind.Reply, Me, own, null).Message.To.Select(a => a.Address));
        var forward = composer.Create(ComposeKind.Forward, Me, Source(), "body");
        // A forward adds "Fwd: " but leaves the existing reply prefixes unchanged.
        Assert.Equal("Fwd: RE: re: Plans", forward.Message.Subject);
        Assert.Empty(forward.Message.To);
        Assert.Null(forward.Message.InReplyTo);
        Assert.Contains("body", forward.EditorText);
    }

    [Fact]
    public void Search_operators_become_filters_and_the_rest_full_text()
    {
        var filters = new MessageQuery { AccountId = Guid.NewGuid() };
        var parsed = SearchQueryParser.Parse("from:ann is:unread has:attachment subject:\"big plan\" before:2026-03-01 budget \"q1\"", filters);

        Assert.Equal("ann", parsed.Query.From);
        Assert.Equal(MessageReadFilter.Unread, parsed.Query.ReadFilter);
        Assert.True(parsed.Query.WithAttachmentsOnly);
        // The before: date is read as local midnight and stored in UTC as the upper date bound.
        Assert.Equal(new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Local).ToUniversalTime(), parsed.Query.DateToUtc);
        Assert.Equal(filters.AccountId, parsed.Query.AccountId);
        // Free words and the quoted "q1" each become a quoted prefix term. The subject: operator
        // becomes a column filter that groups its words.
        Assert.Equal("\"budget\"* \"q1\"* subject : (\"big\"* \"plan\"*)", parsed.FtsExpression);
        // Parse leaves the passed filters unchanged and returns a new query that carries over its
        // AccountId.
        Assert.Null(filters.From);
    }

    /// <summary>
    /// An unknown operator stays as plain text, exactly as the builder would quote it. Input that
    /// is only whitespace gives no expression.
    /// </summary>
    [Theory]
    [InlineData("is:whatever", "\"is:whatever\"")]
    [InlineData("   ", null)]
    public void Search_keeps_unknown_operators_as_text(string text, string? fts) =>
        Assert.Equal(fts is null ? null : FtsQueryBuilder.Build(text), SearchQueryParser.Parse(text, new MessageQuery()).FtsExpression);

    [Fact]
    public void Fts_builder_quotes_syntax_away() =>
        Assert.Equal("\"a\"* \"b\"* \"OR\"* \"ann@example.com\"*", FtsQueryBuilder.Build("a\"b OR ann@example.com*"));

    /// <summary>
    /// The cases are a double extension, an executable type under an image name, a right-to-left
    /// override that hides the real extension, an image name with an HTML type, and a macro-enabled
    /// spreadsheet.
    /// </summary>
    [Theory]
    [InlineData("invoice.pdf.exe", "application/pdf", AttachmentRisk.Dangerous)]
    [InlineData("photo.jpg", "application/x-msdownload", AttachmentRisk.Dangerous)]
    [InlineData("report\u202Etxt.pdf", "application/pdf", AttachmentRisk.Dangerous)]
    [InlineData("photo.png", "text/html", AttachmentRisk.Suspicious)]
    [InlineData("sheet.xlsm", "application/octet-stream", AttachmentRisk.Suspicious)]
    [InlineData("notes.txt", "text/plain", AttachmentRisk.Normal)]
    public void Attachment_safety(string name, string type, AttachmentRisk risk)
    {
        var result = AttachmentSafetyChecker.Check(name, type);
        Assert.Equal(risk, result.Risk);
        Assert.Equal(risk != AttachmentRisk.Normal, result.RequiresConfirmation);
    }

    [Theory]
    [InlineData("..\\..\\evil/dir/report.txt", "report.txt")]
    [InlineData("bad\u202Egpj.exe", "badgpj.exe")]
    [InlineData(" ... ", "attachment")]
    public void File_names_lose_paths_and_disguises(string name, string expected) =>
        Assert.Equal(expected, AttachmentSafetyChecker.SanitizeFileName(name));

    [Fact]
    public void Retry_policy_backs_off_and_stops()
    {
        // With the random source fixed at 0.5, the delays come out exact: 30 s, then 60 s, and the
        // 100 s cap from the ninth try on.
        var policy = new RetryPolicy(3, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(100), () => 0.5);

        Assert.Equal(TimeSpan.FromSeconds(30), policy.GetDelay(1));
        Assert.Equal(TimeSpan.FromSeconds(60), policy.GetDelay(2));
        Assert.Equal(TimeSpan.FromSeconds(100), policy.GetDelay(9));
        // At most three attempts are made, and a permanent failure is never retried.
        Assert.True(policy.ShouldRetry(2, isPermanentFailure: false));
        Assert.False(policy.ShouldRetry(3, isPermanentFailure: false));
        Assert.False(policy.ShouldRetry(1, isPermanentFailure: true));
    }
}
