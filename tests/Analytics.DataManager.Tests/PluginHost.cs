/*
 * Gives each test its own plug-in on a fresh SQLite file in the temp folder. StartAsync builds the
 * plug-in, awaits InitializeAsync on that path and returns the host. Query opens a separate
 * connection so tests can read the file directly. DisposeAsync stops the plug-in, clears the
 * connection pools and deletes the file.
 */
using Microsoft.Data.Sqlite;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.DataManager;

namespace Analytics.DataManager.Tests;

/// <summary>Does the host's part for a test: the plug-in on a new SQLite file, initialized and Ready.</summary>
public sealed class PluginHost : IAsyncDisposable
{
    private PluginHost(string path, AnalyticsDataManager plugin)
    {
        Path = path;
        Plugin = plugin;
    }

    public string Path { get; }

    public AnalyticsDataManager Plugin { get; }

    public static async Task<PluginHost> StartAsync(bool agentStarted = false)
    {
        // The GUID, formatted N as 32 hex digits with no dashes, gives each host its own file, so
        // tests running in parallel never share a store.
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"analytics-{Guid.NewGuid():N}.db");
        var host = new PluginHost(path, new AnalyticsDataManager(new StandInAgent { OnStart = agentStarted }));
        await host.Plugin.InitializeAsync(path);
        return host;
    }

    /// <summary>Rows of the plug-in's file, read past the plug-in.</summary>
    public List<object?[]> Query(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={Path}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            // GetValues fills the array in column order, with DBNull.Value for SQL NULL; the !
            // only silences the nullable warning on the array type.
            reader.GetValues(row!);
            rows.Add(row);
        }

        return rows;
    }

    public ValueTask DisposeAsync()
    {
        Plugin.OnStopPlugin();
        // Pooled connections can keep the file open after use, so the pools are cleared first; an
        // open file can make File.Delete fail.
        SqliteConnection.ClearAllPools();
        File.Delete(Path);
        return ValueTask.CompletedTask;
    }
}
