/*
 * Checks the shared value helpers: EmailAddress parsing of a single address and of a separated
 * list, with its display text, equality and domain, and TextSnippet's folding and cutting of text.
 * Each test feeds literal text and compares the results, with no state shared between tests.
 */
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
        // The comma inside the quoted name must not split the list, and the unparsable "junk"
        // entry is dropped while the good entries around it are kept.
        var list = EmailAddress.ParseList("\"Lee, Ann\" <ann@example.com>; junk, bob@example.org").ToList();

        Assert.Equal(["ann@example.com", "bob@example.org"], list.Select(a => a.Address));
        Assert.Equal("Lee, Ann", list[0].Display);
        Assert.Equal("bob@example.org", list[1].Display);
        Assert.Equal("\"Lee, Ann\" <ann@example.com>".Replace("\"", ""), list[0].ToString());
        // The expected value has no name and an upper-case local part, yet the test expects it to
        // equal the parsed entry.
        Assert.Equal(new EmailAddress("ANN@example.com"), list[0]);
        Assert.Equal("example.com", list[0].Domain);
    }

    [Fact]
    public void Snippet_folds_white_space_and_cuts() =>
        Assert.Equal("one two…", TextSnippet.Create("one\n\t two   three", 7));
}
