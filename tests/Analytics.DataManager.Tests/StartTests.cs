/*
 * Tests the plug-in's start-up and stop. Initializing a fresh file must reach Ready with its
 * tables, registered applications and retention setting in place. Initializing the same file a
 * second time must not repeat rows. A call made before initialization must wait for it to finish,
 * and a call made after OnStopPlugin must end in cancellation.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.DataManager;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

namespace Analytics.DataManager.Tests;

public class StartTests
{
    [Fact]
    public async Task Initializing_creates_the_tables_registers_the_applications_and_signals_ready()
    {
        await using var host = await PluginHost.StartAsync();

        Assert.Equal(InitializationState.Ready, await host.Plugin.GetCurrentInitializationStateAsync());
        // Query reads sqlite_master directly, without going through the plug-in. Subset allows
        // tables beyond the listed ten.
        var tables = host.Query("SELECT name FROM sqlite_master WHERE type = 'table'").Select(r => (string)r[0]!).ToList();
        Assert.Subset(tables.ToHashSet(), new HashSet<string> { "AnalysisResults", "AlertResults", "AnalysisRequestingAppIds", "AlertRequestingAppIds",
            "AnalysisIdsReference", "AlertIdsReference", "AnalyticsDatatypes", "CustomAlerts", "StreamAlerts", "AnalysisItemsEvent" });
        var applications = (await host.Plugin.GetRegisteredApplicationsAsync(CancellationToken.None)).Select(a => a.Name).ToList();
        Assert.Contains("DDVLite", applications);
        Assert.Contains("SampleSubAgent", applications);
        Assert.Equal(TimeSpan.FromDays(30), await host.Plugin.GetRetentionDurationAsync());
        Assert.Equal("Analytics Data Manager Plugin", host.Plugin.GetAgentPluginInfo().PluginName);
    }

    [Fact]
    public async Task A_started_agent_initializes_the_same_store_again_without_repeating_rows()
    {
        await using var host = await PluginHost.StartAsync(agentStarted: true);
        var again = new AnalyticsDataManager(new StandInAgent { OnStart = true });
        // A second plug-in on the same file; the counts of 2 below show that profiles and
        // applications were not inserted again.
        await again.InitializeAsync(host.Path);

        Assert.Equal(InitializationState.Ready, await again.GetCurrentInitializationStateAsync());
        Assert.Equal(2, (await again.LoadConfigurationProfilesAsync(CancellationToken.None)).Count);
        Assert.Equal(2, (await again.GetRegisteredApplicationsAsync(CancellationToken.None)).Count);
        again.OnStopPlugin();
    }

    [Fact]
    public async Task A_call_made_before_ready_waits_for_it()
    {
        var path = Path.Combine(Path.GetTempPath(), $"analytics-{Guid.NewGuid():N}.db");
        var plugin = new AnalyticsDataManager(new StandInAgent());

        // The call starts before InitializeAsync and is not awaited yet.
        var state = plugin.LoadDatatypeStateAsync(new("6f1c2a3b-0000-4000-8000-000000000001"), CancellationToken.None);
        await Task.Delay(100);
        Assert.False(state.IsCompleted);
        // While the call is still pending, the plug-in reports Initializing.
        Assert.Equal(InitializationState.Initializing, await plugin.GetCurrentInitializationStateAsync());

        await plugin.InitializeAsync(path);
        // WaitAsync limits the wait to ten seconds, so a hang fails with TimeoutException instead
        // of blocking the test. The result is 0 because the datatype was never saved.
        Assert.Equal(0, (int)await state.WaitAsync(TimeSpan.FromSeconds(10)));
        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task Stopping_the_plugin_cancels_its_calls()
    {
        await using var host = await PluginHost.StartAsync();
        host.Plugin.OnStopPlugin();

        // ThrowsAnyAsync also accepts subtypes such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.Plugin.LoadDatatypeStateAsync(new("6f1c2a3b-0000-4000-8000-000000000001"), CancellationToken.None));
    }
}
