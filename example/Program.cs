// Does the host's part, no more: creates the plug-in with the stand-in agent, initializes it on a SQLite file, waits for Ready, stops it.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.DataManager;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <data store file>");
    return 2;
}

var plugin = new AnalyticsDataManager(new StandInAgent());
var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
plugin.InitializationStateNotification += (_, e) =>
{
    if (e.CurrentState == InitializationState.Ready)
    {
        ready.TrySetResult();
    }
};

plugin.OnStartPlugin();
await plugin.InitializeAsync(args[0]);
await ready.Task.WaitAsync(TimeSpan.FromSeconds(30));

Console.WriteLine(plugin.GetAgentPluginInfo());
Console.WriteLine($"State: {await plugin.GetCurrentInitializationStateAsync()}");
plugin.OnStopPlugin();
return 0;
