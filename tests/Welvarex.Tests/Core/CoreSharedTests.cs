using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.ValueObjects;
using Welvarex.Shared.Helpers;

namespace Welvarex.Tests.Core;

public class CoreSharedTests
{
    [Theory]
    [InlineData("ann@example.com", "ann@example.com", null)]
    [InlineData("Ann Lee <ann@example.com>", "ann@example.com", "Ann Lee")]
    [InlineData("  <bob@example.org> ", "bob@example.org", null)]
    public void Address_parses_the_forms_users_type(string text, string address, string? name)
    {
        Assert.True(EmailAddress.TryParse(text, out var parsed));
        Assert.Equal(address, parsed.Address);
        Assert.Equal(name, parsed.Name);
    }

    [Theory]
    [InlineData("")]
    [InlineData("not an address")]
    [InlineData("ann@")]
    public void Address_rejects_what_is_not_one_address(string text) =>
        Assert.False(EmailAddress.TryParse(text, out _));

    [Fact]
    public void Address_list_splits_outside_quotes_and_skips_junk()
    {
        var list = EmailAddress.ParseList("\"Lee, Ann\" <ann@example.com>; junk, bob@example.org").ToList();

        Assert.Equal(["ann@example.com", "bob@example.org"], list.Select(a => a.Address));
        Assert.Equal("Lee, Ann", list[0].Display);
        Assert.Equal("bob@example.org", list[1].Display);
        Assert.Equal("\"Lee, Ann\" <ann@example.com>".Replace("\"", ""), list[0].ToString());
        Assert.Equal(new EmailAddress("ANN@example.com"), list[0]);
        Assert.Equal("example.com", list[0].Domain);
    }

    [Fact]
    public void Message_flags_and_account_send_rules()
    {
        var message = new Message { Flags = MessageFlags.Seen | MessageFlags.Answered };
        Assert.True(message.IsRead);
        Assert.False(message.IsStarred);

        Assert.False(new Account { Protocol = AccountProtocol.Imap }.CanSend);
        Assert.True(new Account { Protocol = AccountProtocol.Imap, SmtpHost = "smtp.example.com" }.CanSend);
        Assert.True(new Account { Protocol = AccountProtocol.Fmpx }.CanSend);
        Assert.Equal(MessageSortOrder.Newest, new MessageQuery().Sort);
    }

    [Fact]
    public void Contact_reads_its_line_fields()
    {
        var contact = new Contact
        {
            Email = "ann@example.com",
            ExtraEmails = Contact.JoinLines(["  ann@work.example ", "", "a2@example.com"]),
            CustomFields = "Team\tMail\nNoTab",
        };

        Assert.Equal("ann@example.com", contact.DisplayName);
        Assert.Equal(["ann@example.com", "ann@work.example", "a2@example.com"], contact.AllEmails);
        Assert.Equal([("Team", "Mail"), ("NoTab", "")], contact.Fields);
    }

    [Theory]
    [InlineData("login failed: password=hunter2 for ann", "password=***")]
    [InlineData("{\"refresh_token\": \"abc.def\"}", "\"refresh_token\": \"***")]
    [InlineData("Authorization: Bearer eyJhbGciOiJIUzI1NiJ9", "Bearer ***")]
    [InlineData("key 9f8e7d6c5b4a39281706f5e4d3c2b1a0ZZ12345 end", "key *** end")]
    public void Log_redactor_hides_secrets(string text, string expected)
    {
        var redacted = LogRedactor.Redact(text);
        Assert.Contains(expected, redacted);
        Assert.DoesNotContain("hunter2", redacted);
    }

    [Fact]
    public void Log_redactor_leaves_ids_and_words() =>
        Assert.Equal("account 3f2504e0-4f89-11d3-9a0c-0305e82c3301 synced 12 messages",
            LogRedactor.Redact("account 3f2504e0-4f89-11d3-9a0c-0305e82c3301 synced 12 messages"));

    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(26_214_400, "25 MB")]
    public void File_sizes_read_in_the_largest_unit(long bytes, string expected) =>
        Assert.Equal(expected, FileSizeFormatter.Format(bytes));

    [Fact]
    public void Snippet_folds_white_space_and_cuts() =>
        Assert.Equal("one two…", TextSnippet.Create("one\n\t two   three", 7));
}
