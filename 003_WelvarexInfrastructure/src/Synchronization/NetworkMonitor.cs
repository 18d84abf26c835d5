/*
 * Tracks whether a network is available. It is seeded from the current state, updated by the
 * platform's availability event, and raises AvailabilityChanged only on real transitions.
 */
using System.Net.NetworkInformation;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Synchronization;

public sealed class NetworkMonitor : INetworkMonitor, IDisposable
{
    public bool IsOnline { get; private set; } = NetworkInterface.GetIsNetworkAvailable();
    public event EventHandler<bool>? AvailabilityChanged;

    public NetworkMonitor() => NetworkChange.NetworkAvailabilityChanged += OnChanged;

    private void OnChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // A repeated notification carrying the same state is ignored.
        if (IsOnline == e.IsAvailable) return;
        IsOnline = e.IsAvailable;
        AvailabilityChanged?.Invoke(this, e.IsAvailable);
    }

    /// <summary>
    /// The platform event is static, so without this unsubscribe the monitor stays referenced and
    /// keeps receiving events.
    /// </summary>
    public void Dispose() => NetworkChange.NetworkAvailabilityChanged -= OnChanged;
}
