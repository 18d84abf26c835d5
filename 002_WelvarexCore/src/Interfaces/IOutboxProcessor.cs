/*
 * Lifecycle for outbox sending: start, stop, a void Trigger, and ProcessDueAsync.
 */
namespace Welvarex.Core.Interfaces;

public interface IOutboxProcessor
{
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync();
    void Trigger();
    Task ProcessDueAsync(CancellationToken cancellationToken);
}
