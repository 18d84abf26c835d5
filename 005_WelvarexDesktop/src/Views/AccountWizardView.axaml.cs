using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Welvarex.Core.Entities;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Platform;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Welvarex is value 0, so default(NewAccountKind) is Welvarex.
/// </summary>
public enum NewAccountKind { Welvarex, Imap }
