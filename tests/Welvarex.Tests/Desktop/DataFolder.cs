using Microsoft.Extensions.DependencyInjection;
using Welvarex.Core.Interfaces;

namespace Welvarex.Tests.Desktop;

/// <summary>A test's data folder under the container the program builds (AppBootstrapper): its database, and its removal.</summary>
internal static class DataFolder
{
    /// <summary>Makes the container's database, as the program's start does first, and hands the container back.</summary>
    public static async Task<ServiceProvider> InitializedAsync(IServiceProvider services)
    {
        await services.GetRequiredService<IDatabaseInitializer>().InitializeAsync(default);
        return (ServiceProvider)services;
    }

    /// <summary>Lets go of the pooled SQLite connections and deletes the folder; one that can't be deleted stays.</summary>
    public static void Delete(string dir)
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(dir, recursive: true); } catch (IOException) { }
    }
}
