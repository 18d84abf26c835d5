/*
 * Holds the display state of one connection-test checklist row: a fixed title chosen from the step
 * in the constructor, plus observable State and Message that start as Pending and empty and are
 * updated as the test runs.
 */
using Welvarex.Core.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// One row of the connection-test checklist.
/// </summary>
public sealed partial class TestStepViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates public State and Message properties from these fields, raising change
    /// notifications when they are set.
    /// </summary>
    [ObservableProperty] private StepState _state = StepState.Pending;
    [ObservableProperty] private string _message = string.Empty;

    public ConnectionTestStep Step { get; }
    public string Title { get; }

    public TestStepViewModel(ConnectionTestStep step)
    {
        Step = step;
        // Any step not listed falls through the discard arm and is titled as sign-in.
        Title = step switch
        {
            ConnectionTestStep.ImapConnect => "IMAP: connect",
            ConnectionTestStep.ImapSecurity => "IMAP: TLS encryption",
            ConnectionTestStep.ImapAuthenticate => "IMAP: authentication",
            ConnectionTestStep.ImapFolders => "IMAP: folder list",
            ConnectionTestStep.SmtpConnect => "SMTP: connect",
            ConnectionTestStep.SmtpSecurity => "SMTP: TLS encryption",
            ConnectionTestStep.SmtpAuthenticate => "SMTP: authentication",
            ConnectionTestStep.WelvarexConnect => "FMPX: secure connection",
            ConnectionTestStep.WelvarexHandshake => "FMPX: handshake",
            _ => "FMPX: sign-in",
        };
    }
}
