using System.Linq;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// The single list of things a person can do, so a command has exactly one place to add its
/// shortcut and its enabled rule.
/// </summary>
public sealed class CommandRegistry
{
    /// <summary>
    /// Register does not check ids, so a repeated id is kept as a second entry.
    /// </summary>
    private readonly List<AppCommand> _commands = new();
    private readonly List<Func<IEnumerable<AppCommand>>> _providers = new();

    /// <summary>All registered commands in registration order.</summary>
    public IReadOnlyList<AppCommand> Commands => _commands;

    /// <summary>Registers a command.</summary>
    public void Register(AppCommand command) => _commands.Add(command);

    /// <summary>Convenience overload for commands expressed as bare delegates.</summary>
    public void Register(string id, string title, string category, Action execute,
        string? shortcut = null, Func<bool>? canExecute = null) =>
        _commands.Add(new AppCommand(id, title, category, shortcut, execute, canExecute));

    /// <summary>
    /// Registers a provider whose commands are resolved when the snapshot is taken, so they
    /// follow a preset or account change without the registry tracking that change itself.
    /// </summary>
    public void AddProvider(Func<IEnumerable<AppCommand>> provider) => _providers.Add(provider);

    /// <summary>The registered commands followed by the provider commands right now.</summary>
    public IReadOnlyList<AppCommand> Snapshot() => _commands.Concat(_providers.SelectMany(p => p())).ToList();

    /// <summary>
    /// Case-insensitive substring filter over the enabled commands: every word of the query must
    /// appear in the category or title, in any order. An empty query returns all enabled commands
    /// sorted by category then title.
    /// </summary>
    public static IReadOnlyList<AppCommand> Filter(IEnumerable<AppCommand> commands, string query)
    {
        var enabled = commands.Where(c => c.IsEnabled);
        if (string.IsNullOrWhiteSpace(query))
        {
            // Ordering uses the default string comparison, so it follows the current culture.
            return enabled.OrderBy(c => c.Category).ThenBy(c => c.Title).ToList();
        }

        // Only spaces separate terms; a query of spaces alone was handled above.
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return enabled
            .Select(c => new { Command = c, Score = Score(c, terms) })
            .Where(x => x.Score >= 0)
            .OrderBy(x => x.Score)
            .ThenBy(x => x.Command.Title)
            .Select(x => x.Command)
            .ToList();
    }

    private static int Score(AppCommand command, string[] terms)
    {
        // Category comes first, so a term can match the category, and a title match's index is
        // offset by the category length plus one.
        var haystack = command.Category + " " + command.Title;
        var score = 0;
        foreach (var term in terms)
        {
            var index = haystack.IndexOf(term, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                // One missing term excludes the command.
                return -1;
            }

            // A title prefix costs 0, otherwise 1 + index / 8. In "View Toggle dock", "dock" is at
            // 12 and costs 2, while "view" is at 0 and costs 1.
            score += command.Title.StartsWith(term, StringComparison.OrdinalIgnoreCase) ? 0 : 1 + index / 8;
        }

        return score;
    }
}

/// <summary>An action the palette can run.</summary>
/// <param name="Id">Stable identifier used for remembered custom shortcuts.</param>
/// <param name="Title">Name shown in the palette and on the shortcuts page.</param>
/// <param name="Category">Heading the command groups under, such as Message or View.</param>
/// <param name="Shortcut">Gesture shown next to the command, or <c>null</c> when there is none.</param>
/// <param name="Execute">Runs the command.</param>
/// <param name="CanExecute"><c>null</c> means the command is always available.</param>
public sealed record AppCommand(
    string Id,
    string Title,
    string Category,
    string? Shortcut,
    Action Execute,
    Func<bool>? CanExecute = null)
{
    /// <summary>True when the command can run right now.</summary>
    public bool IsEnabled => CanExecute?.Invoke() ?? true;
}
