/*
 * Runs a task fire-and-forget, ignoring cancellation and passing any other exception to an
 * optional callback.
 */
namespace Welvarex.Shared.Extensions;

public static class TaskExtensions
{
	public static async void Forget(this Task task, Action<Exception>? onError = null)
	{
		try
		{
			await task.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception exception)
		{
			onError?.Invoke(exception);
		}
	}
}
