using Welvarex.Core.Interfaces;
using Welvarex.Shared.Constants;

namespace Welvarex.Infrastructure;

/// <summary>
/// Where the program keeps its files: the given data folder, or
/// &lt;local application data&gt;/Welvarex when none is given. Only the data folder itself is
/// created here; the sub-folders are created by whoever writes into them.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    public AppPaths(string? dataDirectory)
    {
        DataDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), AppConstants.DataFolderName)
            : dataDirectory);
        Directory.CreateDirectory(DataDirectory);
    }

    public string DataDirectory { get; }
    public string DatabasePath => Path.Combine(DataDirectory, "welvarex.db");
    public string AttachmentCacheDirectory => Path.Combine(DataDirectory, "attachments");
    public string OutboxStagingDirectory => Path.Combine(DataDirectory, "outbox");
    public string LogsDirectory => Path.Combine(DataDirectory, "logs");
}
