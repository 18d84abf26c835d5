using System.Globalization;
using System.Text.RegularExpressions;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Welvarex.Desktop.Localization;

/// <summary>
/// Localization for the desktop client.
///
/// The interface strings are written in English directly in the XAML, so a localization engine would
/// have to touch every view's markup. Instead Russian follows the system, and the English text is
/// translated as it is applied: <see cref="Install" /> attaches handlers that watch the few properties
/// the UI is made of — text, placeholders, tooltips, window and menu titles — and swap in the Russian
/// translation from <see cref="RussianDictionary" /> when that text matches one known from the source.
///
/// Whatever a handler does not recognise stays English, so a string added
/// to a view later simply shows in English until it is added to the dictionary. The mail itself is
/// never translated — its language is whatever the sender wrote.
/// </summary>
public static class Loc
{
    /// <summary>
    /// What the person chose: "auto" to follow the system, otherwise a language code.
    /// <para /> This is read once, when the process starts — Avalonia and the
    /// runtime both look the culture up on first use, so changing it in a running process would
    /// translate half an application. The choice is written in the settings file, and the next
    /// start picks it up. WELVAREX_LANGUAGE has the same effect as the settings value for one launch.
    /// </summary>
    public static string Preference { get; private set; } = AutoValue;
    private const string AutoValue = "auto";
    private const string LanguageOverrideVariable = "WELVAREX_LANGUAGE";

    public static string Language { get; private set; } = "en";

    public static bool IsRussian => Language == "ru";

    /// <summary>
    /// Where the preference is written. It lives beside the rest of user data on purpose: the
    /// language has to be known before the database is, and it is read with plain file I/O because
    /// nothing injected exists yet at that point.
    /// </summary>
    private static string PreferenceFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welvarex", "language.txt");

    private static bool _installed;

    /// <summary>Call once at startup, before the first window is created.</summary>
    public static void Install()
    {
        // Every call would register another set of class handlers, so only the first call does
        // anything.
        if (_installed)
        {
            return;
        }

        _installed = true;

        // Read straight from the environment and the preference file: nothing injected is ready this early.
        var forced = Environment.GetEnvironmentVariable(LanguageOverrideVariable);
        // The variable wins only when it is exactly "en" or "ru". Any other value, including
        // "auto", falls through to the saved file.
        Preference = forced is "en" or "ru" ? forced : ReadPreference();

        Language = Preference == AutoValue ? DetectSystemLanguage() : Preference;
        // For any language other than Russian no handlers are registered at all, and the XAML text
        // shows untouched.
        if (Language != "ru")
        {
            return;
        }

        // Dates and numbers keep following the system; only the UI culture is switched.
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("ru-RU");

        // Class handlers fire for every instance of the type, including controls created later.
        // Assigning the translation raises the handler again, and the inequality check ends that
        // once Translate hands back its input unchanged.
        TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>((block, e) =>
        {
            if (e.NewValue is string text)
            {
                var translated = Translate(text);
                if (translated is not null && translated != text)
                {
                    block.SetCurrentValue(TextBlock.TextProperty, translated);
                }
            }
        });

        TextBox.WatermarkProperty.Changed.AddClassHandler<TextBox>((box, e) =>
        {
            if (e.NewValue is string text)
            {
                var translated = Translate(text);
                if (translated is not null && translated != text)
                {
                    box.Watermark = translated;
                }
            }
        });

        // Tip, Header and Content accept any object. Only plain strings are translated, so a
        // control placed in one of them is left alone.
        ToolTip.TipProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            if (e.NewValue is string text)
            {
                var translated = Translate(text);
                if (translated is not null && translated != text)
                {
                    ToolTip.SetTip(control, translated);
                }
            }
        });

        Window.TitleProperty.Changed.AddClassHandler<Window>((window, e) =>
        {
            if (e.NewValue is string text)
            {
                var translated = Translate(text);
                if (translated is not null && translated != text)
                {
                    window.Title = translated;
                }
            }
        });

        MenuItem.HeaderProperty.Changed.AddClassHandler<MenuItem>((item, e) =>
        {
            if (e.NewValue is string text)
            {
                var translated = Translate(text);
                if (translated is not null && translated != text)
                {
                    item.Header = translated;
                }
            }
        });

        // This is registered on ContentControl, so derived controls such as Button are covered
        // too.
        ContentControl.ContentProperty.Changed.AddClassHandler<ContentControl>((control, e) =>
        {
            if (e.NewValue is string text)
            {
                var translated = Translate(text);
                if (translated is not null && translated != text)
                {
                    control.Content = translated;
                }
            }
        });
    }

    /// <summary>
    /// The Russian text for a string taken from the XAML.
    ///
    /// Text is matched exactly where posible, then with its surrounding whitespace removed, then against
    /// the parameterised messages. Anything else is returned as-is, so an unknown string degrades to
    /// English rather than to a placeholder.
    /// </summary>
    public static string? Translate(string text)
    {
        // Nothing is translated outside Russian, and an empty string comes back as it is, never
        // null.
        if (Language != "ru" || text.Length == 0)
        {
            return text;
        }

        if (RussianDictionary.Texts.TryGetValue(text, out var exact))
        {
            return exact;
        }

        var trimmed = text.Trim();
        // Padding is kept around the translation. If "Inbox" is a key, "  Inbox " becomes its
        // translation with the same two leading spaces and one trailing space.
        if (trimmed.Length != text.Length && RussianDictionary.Texts.TryGetValue(trimmed, out var padded))
        {
            return text.Replace(trimmed, padded, StringComparison.Ordinal);
        }

        // Patterns are tried in order and the first match wins, so a general pattern listed
        // earlier hides a more specific one listed later.
        foreach (var (pattern, build) in RussianDictionary.Patterns)
        {
            var m = pattern.Match(text);
            if (m.Success)
            {
                return build(m);
            }
        }

        return text;
    }

    /// <summary>
    /// Records "auto", "en" or "ru" for the next start. The running process keeps its language;
    /// only <see cref="Preference"/> follows, so the picker knows what is saved.
    /// </summary>
    public static void SavePreference(string value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferenceFile)!);
            File.WriteAllText(PreferenceFile, value);
            Preference = value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A preference that cannot be written leaves the saved one in place, as if unchanged.
        }
    }

    /// <summary>"auto", "en" or "ru", as written by the person; "auto" when nothing is recorded.</summary>
    private static string ReadPreference()
    {
        try
        {
            if (File.Exists(PreferenceFile))
            {
                // Surrounding whitespace such as a trailing newline is ignored. Any other content,
                // including a different case like "RU", counts as "auto".
                return File.ReadAllText(PreferenceFile).Trim() switch
                {
                    "en" => "en",
                    "ru" => "ru",
                    _ => AutoValue,
                };
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No preference is indistinguishable from one that cannot be read, and either way the
            // system decides.
        }

        return AutoValue;
    }

    private static string DetectSystemLanguage()
    {
        // Russian is chosen when either the installed UI culture or the current one is Russian.
        var installed = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        var current = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        return installed.Equals("ru", StringComparison.OrdinalIgnoreCase)
            || current.Equals("ru", StringComparison.OrdinalIgnoreCase)
            ? "ru"
            : "en";
    }
}
