/*
 * Groups fixed values shared app-wide: names, minimum window size, a default FMPX host and port,
 * timing intervals, and batch, page and snippet sizes.
 */
namespace Welvarex.Shared.Constants;

public static class AppConstants
{
	public const string ProductName = "Welvarex";
	public const string DataFolderName = "Welvarex";
	public const int MinWindowWidth = 1000;
	public const int MinWindowHeight = 620;
	public const string FmpxDefaultHost = "fmpx-in1.mailservice.example";
	public const int FmpxDefaultPort = 8443;
	/// <summary>
	/// TimeSpan cannot be a C# const, so these intervals are static readonly.
	/// </summary>
	public static readonly TimeSpan PollingInterval = TimeSpan.FromMinutes(2);
	public static readonly TimeSpan IdleRenewInterval = TimeSpan.FromMinutes(9);
	public static readonly TimeSpan DraftAutosaveInterval = TimeSpan.FromSeconds(20);
	public static readonly TimeSpan OutboxPollInterval = TimeSpan.FromSeconds(30);
	public const int SyncBatchSize = 100;
	public const int MessagePageSize = 200;
	public const int SnippetLength = 160;
}
