// Stand-in for the Torritix TechHub SDK base data manager, not the real SDK: it opens the plug-in's SQLite data store when the host initializes it.
using System.Data;
using Torritix.Client.Framework.Common.Logging;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;

namespace Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;

/// <summary>What a data manager does with data.</summary>
[Flags]
public enum SupportFlags
{
    /// <summary>It produces data.</summary>
    Producer = 1,

    /// <summary>It consumes data.</summary>
    Consumer = 2
}

/// <summary>Keeps the client applications registered with a data manager.</summary>
public sealed class RegistrationSupport(DataStore dataStore, RegisteredObject table)
{
    /// <summary>Registers the applications that are not registered yet.</summary>
    public async Task AddAsync(IEnumerable<ClientApplication> applications, CancellationToken ct)
    {
        var registered = await GetAllAsync(ct);
        foreach (var application in applications.Where(a => registered.All(r => r.AppId != a.AppId)).DistinctBy(a => a.AppId))
        {
            await dataStore.CreateRecordByReferenceAsync(table,
                [DataStore.CreateParameter("ClientAppId", application.AppId), DataStore.CreateParameter("Name", application.Name)], ct);
        }
    }

    /// <summary>The registered applications.</summary>
    public async Task<IReadOnlyList<ClientApplication>> GetAllAsync(CancellationToken ct)
    {
        using var set = await dataStore.ReadRecordByReferenceAsync(table, [], cancellationToken: ct);
        return set.Tables[0].AsEnumerable().Select(r => new ClientApplication(new ClientAppId(r.Field<string>("ClientAppId")!), r.Field<string>("Name")!)).ToList();
    }
}

/// <summary>Base of a data manager plug-in: its data store, logging, cancellation, registration and streaming.</summary>
public abstract class BaseDataManager
{
    /// <summary>The plug-in's log.</summary>
    protected readonly Log _log;

    /// <summary>The plug-in's data store, open once the host has initialized the plug-in.</summary>
    protected DataStore _dataStore = null!;

    /// <summary>Cancelled when the plug-in stops.</summary>
    protected CancellationTokenSource? _tokenSource = new();

    /// <summary>The registration of client applications, once initialized.</summary>
    protected RegistrationSupport? _registrationSupport;

    /// <summary>Creates the base of a data manager.</summary>
    protected BaseDataManager(string logId, SupportFlags supportFlags, string name)
    {
        _log = new Log(logId);
        _log.Trace($"{name} data manager ({supportFlags}) created");
    }

    /// <summary>Raised when the base's initialization state changes.</summary>
    public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

    /// <summary>Raised for each item's streamed data.</summary>
    public event EventHandler<StreamedDataEventArgs>? DataStreamed;

    /// <summary>Called by the host: opens the data store at the path, then reports Ready.</summary>
    public async Task InitializeAsync(string dataStorePath, CancellationToken cancellationToken = default)
    {
        _dataStore = new DataStore(dataStorePath);
        var applications = await _dataStore.CreateTableReferenceAsync("RegisteredApplications", new VersionInfo(0, 0, 0, 1),
            [new("ClientAppId", typeof(Guid), ColumnConstraint.PrimaryKey), new("Name", typeof(string), ColumnConstraint.NotNull)],
            CreationDisposition.CreateIfNotExists, cancellationToken);
        _registrationSupport = new RegistrationSupport(_dataStore, applications);
        _log.Info($"Data store {dataStorePath} open");
        await Task.Run(() => InitializationStateNotification?.Invoke(this, new InitializationStateEventArgs(InitializationState.Ready)), cancellationToken);
        _ = RunPeriodicCleanupAsync(_tokenSource?.Token ?? new CancellationToken(true));
    }

    /// <summary>The registered client applications.</summary>
    public Task<IReadOnlyList<ClientApplication>> GetRegisteredApplicationsAsync(CancellationToken cancellationToken) =>
        _registrationSupport?.GetAllAsync(cancellationToken) ?? Task.FromResult<IReadOnlyList<ClientApplication>>([]);

    /// <summary>Cleans up old data; run every hour while the plug-in runs.</summary>
    protected abstract Task PeriodicCleanupAsync(CancellationToken ct);

    /// <summary>A token cancelled by the caller or when the plug-in stops.</summary>
    protected CancellationTokenSource LinkToken(CancellationToken cancellationToken) =>
        CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _tokenSource?.Token ?? new CancellationToken(true));

    /// <summary>A parameter for a column.</summary>
    protected Task<IDbDataParameter> CreateParameterAsync(string name, object? value, CancellationToken ct = default, string? comparison = null) =>
        Task.FromResult(DataStore.CreateParameter(name, value));

    /// <summary>A parameter for a column, of a given type.</summary>
    protected Task<IDbDataParameter> CreateParameterAsync(string name, object? value, DbType dbType, CancellationToken ct = default) =>
        Task.FromResult(DataStore.CreateParameter(name, value, dbType));

    /// <summary>Registers client applications.</summary>
    protected Task AddKnownAppsAsync(IEnumerable<ClientApplication> applications, CancellationToken ct) =>
        _registrationSupport!.AddAsync(applications, ct);

    /// <summary>Streams each item's data to the subscribers.</summary>
    protected Task StreamDataAsync<T>(DatatypeId datatypeId, IEnumerable<(ItemId, IEnumerable<T>)> data, CancellationToken ct)
        where T : IDatatypeItem
    {
        foreach (var (itemId, items) in data)
        {
            ct.ThrowIfCancellationRequested();
            DataStreamed?.Invoke(this, new StreamedDataEventArgs(datatypeId, itemId, items.Cast<IDatatypeItem>().ToList()));
        }

        return Task.CompletedTask;
    }

    private async Task RunPeriodicCleanupAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                await PeriodicCleanupAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
            _log.Trace("Periodic cleanup stopped");
        }
    }
}
