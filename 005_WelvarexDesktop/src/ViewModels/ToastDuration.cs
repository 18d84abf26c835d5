/*
 * Two toast durations, Normal and Long; Normal is zero and so the default.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Welvarex.Desktop.ViewModels;

public enum ToastDuration { Normal, Long }
