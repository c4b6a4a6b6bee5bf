// Stand-in for the Torritix TechHub host's plug-in contracts and agent, not the real host.
using Torritix.Client.Framework.Common.Logging;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.Configurations;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.Client.Framework.Common.Configurations;
using Torritix.TechHub.DataManager.Interfaces.Models;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The agent that hosts the plug-ins.</summary>
    public interface IAgent
    {
        /// <summary>True once the agent has started.</summary>
        bool OnStart { get; }
    }

    /// <summary>A plain stand-in agent for a host or a test.</summary>
    public sealed class StandInAgent : IAgent
    {
        /// <inheritdoc />
        public bool OnStart { get; set; }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces
{
    /// <summary>What a plug-in tells the agent about itself.</summary>
    public sealed class AgentPluginInfo
    {
        /// <summary>Name.</summary>
        public string PluginName { get; init; } = string.Empty;

        /// <summary>Id.</summary>
        public Guid PluginGuid { get; init; }

        /// <summary>Version.</summary>
        public string PluginVersion { get; init; } = string.Empty;

        /// <summary>Description.</summary>
        public string PluginDescription { get; init; } = string.Empty;

        /// <summary>Whether it is enabled.</summary>
        public bool PluginEnabled { get; init; }

        /// <summary>API version.</summary>
        public string PluginApiVersion { get; init; } = string.Empty;

        /// <inheritdoc />
        public override string ToString() =>
            $"{PluginName} {PluginVersion} ({PluginGuid}), API {PluginApiVersion}, enabled: {PluginEnabled}: {PluginDescription}";
    }

    /// <summary>A plug-in of the agent.</summary>
    public interface IAgentPlugin
    {
        /// <summary>Describes the plug-in.</summary>
        AgentPluginInfo GetAgentPluginInfo();

        /// <summary>Called when the agent starts the plug-in.</summary>
        void OnStartPlugin();

        /// <summary>Called when the agent stops the plug-in.</summary>
        void OnStopPlugin();
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.FrameworkPluginInterfaces.Preferences
{
    /// <summary>A plug-in of the framework, with its preferences.</summary>
    public interface IFrameworkPlugin
    {
        /// <summary>How long its data is kept.</summary>
        ValueTask<TimeSpan> GetRetentionDurationAsync();
    }
}

namespace Torritix.TechHub.Common.PluginInformation
{
    /// <summary>Ids of known plug-ins.</summary>
    public static class PluginInformation
    {
        /// <summary>Analytics plug-ins.</summary>
        public static class Analytics
        {
            /// <summary>The Analytics Data Manager.</summary>
            public static class DataManager
            {
                /// <summary>Its id.</summary>
                public static readonly Guid Guid = new("7655467a-8988-4e0b-879a-db79ca2d6c4a");
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    /// <summary>How far a plug-in has initialized.</summary>
    public enum InitializationState
    {
        /// <summary>Not ready yet.</summary>
        Initializing,

        /// <summary>Ready for calls.</summary>
        Ready
    }

    /// <summary>A change of initialization state.</summary>
    public sealed class InitializationStateEventArgs(InitializationState currentState) : EventArgs
    {
        /// <summary>The new state.</summary>
        public InitializationState CurrentState { get; } = currentState;
    }

    /// <summary>Tracks a plug-in's conditions for being ready, lets callers wait for it, and tells when it is.</summary>
    public sealed class InitializationNotificationSupport(object owner, Log log, IEnumerable<Func<bool>> conditions)
    {
        private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Raised when the state changes.</summary>
        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        /// <summary>Waits until the plug-in is ready.</summary>
        public Task WaitForStartAsync(CancellationToken cancellationToken) => _ready.Task.WaitAsync(cancellationToken);

        /// <summary>The current state.</summary>
        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() =>
            new(_ready.Task.IsCompleted ? InitializationState.Ready : InitializationState.Initializing);

        /// <summary>True when every condition holds.</summary>
        public bool InitializationConditionsMet() => conditions.All(condition => condition());

        /// <summary>Marks the plug-in ready, once, and tells the subscribers.</summary>
        public void SignalInitialization()
        {
            if (!_ready.TrySetResult())
            {
                return;
            }

            log.Info("Initialization complete");
            InitializationStateNotification?.Invoke(owner, new InitializationStateEventArgs(InitializationState.Ready));
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager
{
    /// <summary>Data streamed to subscribers.</summary>
    public sealed class StreamedDataEventArgs(DatatypeId datatypeId, ItemId itemId, IReadOnlyList<IDatatypeItem> items) : EventArgs
    {
        /// <summary>The datatype.</summary>
        public DatatypeId DatatypeId { get; } = datatypeId;

        /// <summary>The item.</summary>
        public ItemId ItemId { get; } = itemId;

        /// <summary>The item's data.</summary>
        public IReadOnlyList<IDatatypeItem> Items { get; } = items;
    }

    /// <summary>Registers client applications.</summary>
    public interface IRegistrationSupport
    {
        /// <summary>The registered applications.</summary>
        Task<IReadOnlyList<ClientApplication>> GetRegisteredApplicationsAsync(CancellationToken cancellationToken);
    }

    /// <summary>Streams saved data to subscribers.</summary>
    public interface IStreamingSupport
    {
        /// <summary>Raised for each item's streamed data.</summary>
        event EventHandler<StreamedDataEventArgs>? DataStreamed;
    }

    /// <summary>Tells when the plug-in is ready.</summary>
    public interface IInitializationNotificationSupport
    {
        /// <summary>Raised when the state changes.</summary>
        event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        /// <summary>The current state.</summary>
        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
    }

    /// <summary>Manages custom alert requests.</summary>
    public interface IDataManagement
    {
        /// <summary>All requests of a client for a datatype and item.</summary>
        IAsyncEnumerable<CustomAlertRequestData> RetrieveCustomAlertRequestsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
            CancellationToken cancellationToken);

        /// <summary>All saved requests.</summary>
        Task<IEnumerable<CustomAlertRequestData>> LoadCustomAlertRequestsAsync(CancellationToken cancellationToken);
    }

    /// <summary>Keeps the state of datatypes.</summary>
    public interface IDatatypeStatePersistence
    {
        /// <summary>A datatype's state.</summary>
        Task<DatatypeState> LoadDatatypeStateAsync(DatatypeId datatypeId, CancellationToken cancellationToken);

        /// <summary>Saves a datatype's state unless it has one.</summary>
        Task SaveIfNotFoundDatatypeStateAsync(DatatypeId datatypeId, string name, Version version, DatatypeState datatypeState,
            CancellationToken cancellationToken);

        /// <summary>Changes a datatype's state.</summary>
        Task<bool> UpdateDatatypeStateAsync(DatatypeId datatypeId, DatatypeState datatypeState, CancellationToken cancellationToken);
    }

    /// <summary>Keeps configuration profiles.</summary>
    public interface IConfigurationProfilePersistence
    {
        /// <summary>All profiles.</summary>
        Task<List<IConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken cancellationToken);

        /// <summary>Changes a profile's state.</summary>
        Task<bool> UpdateConfigurationProfileStateAsync(ProfileId configurationProfileId, ProfileState profileState, CancellationToken cancellationToken);

        /// <summary>A profile's state.</summary>
        Task<ProfileState?> GetProfileStateAsync(ProfileId profileId, CancellationToken cancellationToken);
    }
}

namespace Torritix.TechHub.DataManager.Interfaces
{
    /// <summary>The data manager interface that other plug-ins call.</summary>
    public interface IDataManager
    {
        /// <summary>Saved analysis data of a datatype, for one item or all, in a period, with row ids.</summary>
        IAsyncEnumerable<(long Id, IAnalysisDatatypeItem Item)> RetrieveSavedAnalysisDataWithIdsAsync(DatatypeId datatypeId, ItemId itemId,
            DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken);
    }
}

namespace Torritix.TechHub.DataManager.Interfaces.Models
{
    /// <summary>State of a datatype.</summary>
    public enum DatatypeState
    {
        /// <summary>Not known.</summary>
        Unknown = 0,

        /// <summary>Enabled.</summary>
        Enabled = 1,

        /// <summary>Disabled.</summary>
        Disabled = 2
    }
}
