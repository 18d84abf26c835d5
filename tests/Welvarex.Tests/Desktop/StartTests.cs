using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.DependencyInjection;
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Bootstrap;
using Welvarex.Desktop.Localization;
using Welvarex.Desktop.Updates;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views;
using Welvarex.Tests.Mail;

namespace Welvarex.Tests.Desktop;

/// <summary>The program's start, its account wizard and the update check, through the container the program builds.</summary>
public sealed class StartTests
{
    private static ServiceProvider Build()
    {
        Environment.SetEnvironmentVariable("WELVAREX_DISABLE_UPDATES", "1");
        return (ServiceProvider)AppBootstrapper.Build(dataDirectory: Directory.CreateTempSubdirectory("welvarex-start-").FullName);
    }

    [Fact]
    public async Task Fresh_data_folder_starts_on_the_welcome_page()
    {
        await using var services = Build();
        var shell = services.GetRequiredService<MainWindowViewModel>();

        await shell.InitializeAsync();

        Assert.True(shell.IsInitialized);
        Assert.True(shell.ShowWelcome);
        Assert.False(shell.ShowWorkspace);
        await shell.ShutdownAsync();
    }

    /// <summary>Against the mail stand-ins: Add tests first and saves; an import skips known addresses and bad lines.</summary>
    [Fact]
    public async Task Wizard_adds_a_tested_account_and_import_skips_known_and_bad_lines()
    {
        await using var services = await DataFolder.InitializedAsync(Build());
        var wizard = services.GetRequiredService<AccountWizardViewModel>();
        wizard.Kind = NewAccountKind.Imap;
        wizard.ManualServers = true;
        (wizard.Email, wizard.Password) = ("alice@example.test", MailFixture.Password);
        (wizard.ImapHost, wizard.ImapPort, wizard.ImapSecurity) = (MailFixture.Host, MailFixture.ImapPort, ConnectionSecurity.None);
        (wizard.SmtpHost, wizard.SmtpPort, wizard.SmtpSecurity) = (MailFixture.Host, MailFixture.SmtpPort, ConnectionSecurity.None);

        Assert.True(await wizard.AddAsync(), wizard.Status);
        Assert.Contains(wizard.Steps, s => s.Step == ConnectionTestStep.ImapAuthentication && s.State == StepState.Success);

        var file = Path.GetTempFileName();
        await File.WriteAllLinesAsync(file, ["alice@example.test:secret", "no separator", "bob@example.test:wrong"]);
        await wizard.ImportAsync(file);

        Assert.Equal((0, 1, 1, 2), (wizard.ImportAdded, wizard.ImportFailed, wizard.ImportSkipped, wizard.ImportTotal));
        Assert.Contains("Line 2: ignored (expected login:password)", wizard.ImportResults);
        Assert.Single(await services.GetRequiredService<ListAccountsUseCase>().ExecuteAsync());
    }

    /// <summary>Refused before any server is asked, with detected or manual servers alike.</summary>
    [Fact]
    public async Task Wizard_refuses_an_empty_or_malformed_address_and_says_why()
    {
        await using var services = await DataFolder.InitializedAsync(Build());
        var wizard = services.GetRequiredService<AccountWizardViewModel>();
        wizard.Kind = NewAccountKind.Imap;

        Assert.False(await wizard.AddAsync());
        Assert.Equal(("Enter a valid email address.", true), (wizard.Status, wizard.HasError));
        (wizard.ManualServers, wizard.Email, wizard.ImapHost, wizard.SmtpHost) = (true, "alice@", MailFixture.Host, MailFixture.Host);
        Assert.False(await wizard.TestAsync());
        Assert.Equal(("Enter a valid email address.", true, false), (wizard.Status, wizard.HasError, wizard.IsBusy));
    }

    [Fact]
    public async Task Unreachable_update_feed_ends_the_check_as_failed()
    {
        var update = new UpdateViewModel(new UpdateService(null, $"http://127.0.0.1:{MailFixture.ClosedPort()}/info.json"), null!);

        Assert.False(await update.CheckAsync());

        Assert.Equal(UpdateState.Failed, update.State);
        Assert.False(update.IsBusy);
    }

    /// <summary>The language is read once per process, so the next start is a fresh load of the program's assemblies.</summary>
    [Fact]
    public void The_chosen_language_is_read_again_at_the_next_start()
    {
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("welvarex-language-").FullName);
        try
        {
            Loc.SavePreference("ru");
            var loc = new NextStart().LoadFromAssemblyPath(typeof(Loc).Assembly.Location).GetType(typeof(Loc).FullName!)!;
            loc.GetMethod(nameof(Loc.Install))!.Invoke(null, null);

            Assert.Equal("ru", loc.GetProperty(nameof(Loc.Language))!.GetValue(null));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            CultureInfo.DefaultThreadCurrentUICulture = null;
        }
    }

    private sealed class NextStart() : AssemblyLoadContext(isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName name) =>
            Path.Combine(AppContext.BaseDirectory, name.Name + ".dll") is var path && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
    }
}
