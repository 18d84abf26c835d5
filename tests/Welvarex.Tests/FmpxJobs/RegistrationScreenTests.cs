using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using Welvarex.Desktop.Bootstrap;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views;
using Welvarex.Tests.Desktop;

namespace Welvarex.Tests.FmpxJobs;

/// <summary>Registration as the wizard opens it (its dialog over the main window), on the headless UI thread,
/// against the FMPX stand-in. In the serial collection: it sets the application's desktop lifetime.</summary>
[Collection(nameof(ControlsTests))]
public sealed class RegistrationScreenTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welvarex-register-").FullName;
    private static readonly System.Reflection.FieldInfo Lifetime = typeof(Avalonia.Application)
        .GetField("_applicationLifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

    [Fact]
    public Task A_new_address_waits_unpaid_and_once_paid_is_handed_to_the_wizard() => MailScreenTests.OnUi(async () =>
    {
        await using var services = await DataFolder.InitializedAsync(AppBootstrapper.Build(null, _dir));
        var main = new Window();
        using var desktop = new ClassicDesktopStyleApplicationLifetime { MainWindow = main };
        // The shared headless application has no lifetime and takes none once set up: given here as the program's start gives it.
        Lifetime.SetValue(Avalonia.Application.Current, desktop);
        main.Show();
        var wizard = services.GetRequiredService<AccountWizardViewModel>();
        (wizard.FmpxHost, wizard.FmpxPort) = ("localhost", FmpxJobTests.Port);
        var name = $"new{Guid.NewGuid():N}"[..16];
        try
        {
            var registering = wizard.RegisterAsync();
            var window = main.OwnedWindows.OfType<RegistrationWindow>().Single();
            await MailScreenTests.Until(() => Shows(window, "Continue to payment"));
            Assert.True(Shows(window, "Basic · 3.00 EUR once") && Shows(window, "Premium · 4.99 EUR / month"));
            foreach (var (hint, text) in new[] { ("name", name), ("you@example.com", "me@example.org"),
                         ("Password", "Quite-new-pass1"), ("Repeat the password", "Quite-new-pass1") })
                window.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Watermark == hint).Text = text;
            Click(window, "Continue to payment");
            await MailScreenTests.Until(() => Shows(window, "Waiting for the payment"));
            await Task.Delay(4000); // a poll of the order: still unpaid
            Assert.True(Shows(window, "Waiting for the payment"));

            // The test's own call: the stand-in's billing never turns paid by itself.
            var id = FmpxJobTests.LastLogLine(l => l.EndsWith($" for {name}@welvarex.test: awaiting payment")).Split(' ')[1];
            await File.AppendAllTextAsync(FmpxJobTests.PaidFile, id + "\n");
            await MailScreenTests.Until(() => Shows(window, "Your mailbox is ready"));
            Click(window, "Sign in");
            await registering;

            Assert.Equal($"{name}@welvarex.test", wizard.Email);
        }
        finally
        {
            main.Close();
            Lifetime.SetValue(Avalonia.Application.Current, null);
        }
    });

    public void Dispose()
    {
        DataFolder.Delete(_dir);
    }

    private static bool Shows(Window window, string text) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    private static void Click(Window window, string label) => window.GetLogicalDescendants().OfType<Button>()
        .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == label)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
