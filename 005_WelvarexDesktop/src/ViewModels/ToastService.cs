/*
 * ToastViewModel is an immutable toast item that maps its kind to an icon. ToastService owns the
 * observable list the UI binds to. The list is fed both by direct Show calls and by every
 * ToastRequestedEvent on the bus. Every change to the list is posted through Ui.Post, and each
 * toast schedules its own removal after a delay.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.ViewModels;

public sealed class ToastViewModel(ToastKind kind, string title, string? message) : ObservableObject
{
    public ToastKind Kind { get; } = kind;
    public string Title { get; } = title;
    public string? Message { get; } = message;

    public IconKind Icon => Kind switch
    {
        ToastKind.Success => IconKind.SuccessCircle,
        ToastKind.Warning => IconKind.Warning,
        ToastKind.Error => IconKind.ErrorCircle,
        _ => IconKind.Info,
    };
}

public sealed class ToastService : IDisposable
{
    private readonly IDisposable _subscription;

    public ObservableCollection<ToastViewModel> Toasts { get; } = [];

    public ToastService(IEventBus events)
    {
        _subscription = events.Subscribe<ToastRequestedEvent>(e => Show(e.Kind, e.Title, e.Message));
    }

    public void Show(ToastKind kind, string title, string? message = null)
    {
        Ui.Post(() =>
        {
            var toast = new ToastViewModel(kind, title, message);
            Toasts.Add(toast);
            while (Toasts.Count > 5) Toasts.RemoveAt(0);

            // Errors stay longer than confirmations, so the user has time to notice them.
            // The removal targets this toast itself, in case the user closed it first.
            Task.Delay(kind == ToastKind.Error ? TimeSpan.FromSeconds(9) : TimeSpan.FromSeconds(5))
                .ContinueWith(_ => Ui.Post(() => Toasts.Remove(toast)), TaskScheduler.Default);
        });
    }

    /// <summary>
    /// Removing a toast that has already expired is a no-op, because Remove returns false.
    /// </summary>
    public void Dismiss(ToastViewModel toast) => Ui.Post(() => Toasts.Remove(toast));

    /// <summary>
    /// Stops only the bus subscription. Removals already scheduled still run.
    /// </summary>
    public void Dispose() => _subscription.Dispose();
}
