using BasicScheduling.Application;
using BasicScheduling.Infrastructure;
using Microsoft.Data.Sqlite;

namespace BasicScheduling.Tests;

/// <summary>
/// A temp folder per test, deleted afterwards, and services on the real SQLite repository and
/// JSON settings inside it.
/// </summary>
public abstract class TempDirectoryTest : IDisposable
{
    protected string TempDirectory { get; } = Directory.CreateTempSubdirectory("basic-scheduling-").FullName;

    protected string SettingsPath => Path.Combine(TempDirectory, "settings.json");

    protected SchedulingWorkspaceService NewService() => new(new SqliteWorkspaceRepository(), new JsonAppSettingsStore(SettingsPath));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(TempDirectory, true);
    }
}
