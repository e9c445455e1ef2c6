using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelviVex.Tests;

/// <summary>
/// Gives each test its own local application data folder (on Linux .NET takes it from
/// XDG_DATA_HOME), so DataService and LicenseService work on a fresh database and a fresh trial,
/// as at a first start: App.OnStartup runs LicenseService.Initialize before any window.
/// </summary>
public abstract class TestData : IDisposable
{
    protected readonly string Folder =
        Path.Combine(Path.GetTempPath(), "VelviVex.Tests", Guid.NewGuid().ToString("N"));

    protected TestData()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        LicenseService.Initialize();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
