/*
 * Runs the desktop controls' rules without a window: compose markup converted to HTML and plain
 * text, note toolbar toggles on line blocks, note excerpts, and the HTML renderer's blocking of
 * remote images. The pure text rules are plain calls, while the renderer test builds controls on
 * the shared headless session's UI thread and inspects the logical tree it returns.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Views.Productivity;

namespace Welvarex.Tests.Desktop;

/// <summary>
/// Every UI test class joins this collection, so they run one at a time against the single headless
/// session instead of in parallel.
/// </summary>
[CollectionDefinition(nameof(ControlsTests), DisableParallelization = true)]
public sealed class ControlsCollection;

/// <summary>Rules that live in the desktop controls: compose markup, note formatting, remote images.</summary>
[Collection(nameof(ControlsTests))]
public sealed class ControlsTests
{
    /// <summary>Controls need Avalonia's services and its UI thread; one headless session serves the class.</summary>
    internal static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(Avalonia.Application));

    [Fact]
    public void Compose_markup_becomes_html_and_plain_text()
    {
        // One line of each construct: inline emphasis, an underline, a link whose query holds '&',
        // a soft line break, a blank line, a list, a quote and an image referenced by cid.
        const string markup = "Hi **all** *you* __now__ [site](https://a.example/?x=1&y=2)\nline two\n\n- one\n- two\n> quoted\n![logo](cid:logo1)";

        // The '&' in the link comes out escaped as "&amp;", and the single newline becomes a <br>
        // inside the same paragraph.
        Assert.Equal(
            "<p>Hi <strong>all</strong> <em>you</em> <u>now</u> <a href=\"https://a.example/?x=1&amp;y=2\">site</a><br>line two</p>"
            + "<ul><li>one</li><li>two</li></ul><blockquote>quoted</blockquote><p><img src=\"cid:logo1\" alt=\"logo\"></p>",
            RichTextConverter.ToHtml(markup));
        // In plain text a link becomes "text (url)", emphasis marks are removed and an image
        // becomes "[alt]".
        Assert.Equal("Hi all you now site (https://a.example/?x=1&y=2)\nline two\n\n- one\n- two\n> quoted\n[logo]",
            RichTextConverter.ToPlainText(markup));
    }

    /// <summary>
    /// Each case is block text, toolbar kind and expected result: a kind toggles off when every
    /// line already has it, the number kind skips the blank line, and the empty block under check
    /// gives an open marker.
    /// </summary>
    [Theory]
    [InlineData("one\ntwo", "bullet", "- one\n- two")]
    [InlineData("- one\n- two", "bullet", "one\ntwo")]
    [InlineData("- one\n\ntwo", "number", "1. one\n\n2. two")]
    [InlineData("## Title", "h1", "# Title")]
    [InlineData("# Title", "center", "<p align=\"center\"># Title</p>")]
    [InlineData("<p align=\"center\"># Title</p>", "left", "# Title")]
    [InlineData("", "check", "- [ ] ")]
    public void Note_toolbar_toggles_line_kinds(string block, string kind, string expected)
        => Assert.Equal(expected, NoteFormat.ToggleLines(block, kind));

    [Fact]
    public void Note_excerpt_drops_markup()
        => Assert.Equal("Plan todo item see docs", NoteFormat.Plain("# Plan\n- [ ] **todo** item\n> see [docs](https://d.example)\n```\n```"));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Remote_images_stay_blocked_unless_allowed(bool allowed)
    {
        // Controls may only be created on the UI thread, so the renderer runs inside Dispatch and
        // only plain values are returned from it.
        var (blocked, images) = await Session.Dispatch(() =>
        {
            // The second constructor argument is the allow-remote-images switch under test; the
            // callback given is a no-op.
            var root = new HtmlRenderer(_ => { }, allowed).Render("<p>Hi</p><img src=\"https://images.example/a.png\" alt=\"a\">");
            var all = root.GetLogicalDescendants().ToList();
            return (all.OfType<TextBlock>().Any(t => t.Text == "Remote image blocked"), all.OfType<Image>().Count());
        }, CancellationToken.None);

        Assert.Equal(!allowed, blocked);
        Assert.Equal(allowed ? 1 : 0, images);
    }
}
