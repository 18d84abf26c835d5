/*
 * Reports whether the network is online and raises AvailabilityChanged with a bool.
 */
namespace Welvarex.Core.Interfaces;

public interface INetworkMonitor
{
    bool IsOnline { get; }
    event EventHandler<bool>? AvailabilityChanged;
}
