/*
 * Stages of an update check, download and install, plus Failed; Idle is the default.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Welvarex.Desktop.Updates;

namespace Welvarex.Desktop.ViewModels;

public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Installing,
    Failed,
}
