// Stand-in for the Torritix TechHub SDK analytics datatype items, not the real SDK.
using Newtonsoft.Json;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Analytics.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Data.Analytics.DataManager.Analytics;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Sdk.Data.Analytics.DataManager.Analytics
{
    /// <summary>An item with a timestamp.</summary>
    public interface ITimestampItem
    {
        /// <summary>The item.</summary>
        ItemId ItemId { get; }

        /// <summary>When the item was produced.</summary>
        DateTimeOffset Timestamp { get; }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics.Datatypes
{
    /// <summary>What was collected for an analysis or alert.</summary>
    public sealed record CollectionInfo(DateTimeOffset FromTime, DateTimeOffset ToTime);

    /// <summary>Which analysis an alert rests on.</summary>
    public sealed record AnalysisInfo(AnalysisId AnalysisId, DateTimeOffset Timestamp);
}

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics
{
    /// <summary>A datatype item.</summary>
    public interface IDatatypeItem : ITimestampItem
    {
        /// <summary>The item's serialized content.</summary>
        byte[]? SerializedBlob { get; }
    }

    /// <summary>A collected (instrumentation) result.</summary>
    public interface ICollectionDatatypeItem : IDatatypeItem;

    /// <summary>Kind of an analysis.</summary>
    public enum AnalysisType
    {
        /// <summary>Not known.</summary>
        Unknown = 0,

        /// <summary>A metric.</summary>
        Metric = 1,

        /// <summary>A health analysis.</summary>
        Health = 2
    }

    /// <summary>Kind of an alert.</summary>
    public enum AlertType
    {
        /// <summary>Not known.</summary>
        Unknown = 0,

        /// <summary>An alert.</summary>
        Alert = 1,

        /// <summary>An alert asked for by a custom alert request.</summary>
        Custom = 2
    }

    /// <summary>An analysis result.</summary>
    public interface IAnalysisDatatypeItem : IDatatypeItem
    {
        /// <summary>Start of the analysed period.</summary>
        DateTimeOffset FromTime { get; }

        /// <summary>End of the analysed period.</summary>
        DateTimeOffset ToTime { get; }

        /// <summary>Kind of analysis.</summary>
        AnalysisType AnalysisType { get; }

        /// <summary>The analysis.</summary>
        AnalysisId AnalysisId { get; }

        /// <summary>The score, if any.</summary>
        double? AnalysisScore { get; }

        /// <summary>Quality of the input.</summary>
        double InputQuality { get; }

        /// <summary>What the analysis was computed from.</summary>
        IEnumerable<(DatatypeId, CollectionInfo)>? CollectionDetails { get; }

        /// <summary>The producing plug-in.</summary>
        Guid PluginId { get; }

        /// <summary>The producing plug-in's version.</summary>
        Version PluginVersion { get; }
    }

    /// <summary>An analysis result.</summary>
    public sealed class AnalysisDatatypeItem : IAnalysisDatatypeItem
    {
        /// <inheritdoc />
        public ItemId ItemId { get; set; } = ItemId.All;

        /// <inheritdoc />
        public DateTimeOffset Timestamp { get; set; }

        /// <inheritdoc />
        public byte[]? SerializedBlob { get; set; }

        /// <inheritdoc />
        public DateTimeOffset FromTime { get; set; }

        /// <inheritdoc />
        public DateTimeOffset ToTime { get; set; }

        /// <inheritdoc />
        public AnalysisType AnalysisType { get; set; }

        /// <inheritdoc />
        public AnalysisId AnalysisId { get; set; } = null!;

        /// <inheritdoc />
        public double? AnalysisScore { get; set; }

        /// <inheritdoc />
        public double InputQuality { get; set; }

        /// <inheritdoc />
        public IEnumerable<(DatatypeId, CollectionInfo)>? CollectionDetails { get; set; }

        /// <inheritdoc />
        public Guid PluginId { get; set; }

        /// <inheritdoc />
        public Version PluginVersion { get; set; } = new();

        /// <summary>The datatype, with the type of its event content.</summary>
        public DatatypeMetadata Datatype { get; set; } = new();

        /// <summary>The item an analysis event is about.</summary>
        public IAnalysisDatatypeItem? Item { get; set; }

        /// <summary>The event's result, if any.</summary>
        public object? Result { get; set; }

        /// <summary>The event's typed content, if any.</summary>
        public object? Content { get; set; }

        /// <summary>The event's row id.</summary>
        public long Id { get; set; }
    }

    /// <summary>Parameters of an alert.</summary>
    public interface IAlertParameters
    {
        /// <summary>The parameter values by name.</summary>
        IReadOnlyDictionary<string, string> Values { get; }
    }

    /// <summary>Parameters of an alert.</summary>
    public sealed record AlertParameters(IReadOnlyDictionary<string, string> Values) : IAlertParameters;

    /// <summary>An alert.</summary>
    public interface IAlertDatatypeItem : IDatatypeItem
    {
        /// <summary>Row id of the saved alert.</summary>
        long PersistedId { get; }

        /// <summary>The alert.</summary>
        AlertId AlertId { get; }

        /// <summary>Kind of alert.</summary>
        AlertType AlertType { get; }

        /// <summary>Start of the period.</summary>
        DateTimeOffset? FromTime { get; }

        /// <summary>End of the period.</summary>
        DateTimeOffset? ToTime { get; }

        /// <summary>The score, if any.</summary>
        double? AlertScore { get; }

        /// <summary>Quality of the input.</summary>
        double InputQuality { get; }

        /// <summary>What was collected.</summary>
        IEnumerable<(DatatypeId, CollectionInfo)>? CollectionDetails { get; }

        /// <summary>The analyses the alert rests on.</summary>
        IEnumerable<(DatatypeId, AnalysisInfo)>? AnalysisDetails { get; }

        /// <summary>The producing plug-in.</summary>
        Guid PluginId { get; }

        /// <summary>The producing plug-in's version.</summary>
        Version PluginVersion { get; }
    }

    /// <summary>An alert.</summary>
    public sealed class AlertDatatypeItem : IAlertDatatypeItem
    {
        /// <summary>An empty alert.</summary>
        public AlertDatatypeItem()
        {
        }

        /// <summary>An alert read from a results row.</summary>
        public AlertDatatypeItem(long id, DatatypeId datatypeId, ItemId itemId, string value, DateTimeOffset fromTime, DateTimeOffset toTime,
            IAlertParameter[] inputData, AlertResult result)
        {
            PersistedId = id;
            DatatypeId = datatypeId;
            ItemId = itemId;
            SerializedBlob = value.Length == 0 ? null : Convert.FromBase64String(value);
            FromTime = fromTime;
            ToTime = toTime;
            InputData = inputData;
            AlertId = new AlertId(result.AlertId);
            Timestamp = result.Timestamp.ToOffset(result.TimeZoneOffset);
            InputQuality = result.InputQuality;
            AlertScore = result.AlertScore;
            AnalysisDetails = result.AnalysisDetails;
        }

        /// <summary>An alert found by a log search.</summary>
        public AlertDatatypeItem(LogSearchAlertId logSearchAlertId, ClientAppId clientAppId, DatatypeId datatypeId, ItemId requestedItemId, ItemId itemId,
            string? eventName, string? parameters, string? details, DateTimeOffset sourceReported, DateTimeOffset reported, string? source,
            string? sourceResults, int? failureProbability, string? failureDescription, int? remainingUsefulness, string? remainingUsefulnessDescription)
        {
            LogSearchAlertId = logSearchAlertId;
            ClientAppId = clientAppId;
            DatatypeId = datatypeId;
            RequestedItemId = requestedItemId;
            ItemId = itemId;
            EventName = eventName;
            Parameters = parameters;
            Details = details;
            SourceReported = sourceReported;
            Timestamp = reported;
            Source = source;
            SourceResults = sourceResults;
            FailureProbability = failureProbability;
            FailureDescription = failureDescription;
            RemainingUsefulness = remainingUsefulness;
            RemainingUsefulnessDescription = remainingUsefulnessDescription;
        }

        /// <inheritdoc />
        public long PersistedId { get; set; }

        /// <summary>The datatype.</summary>
        public DatatypeId? DatatypeId { get; set; }

        /// <inheritdoc />
        public ItemId ItemId { get; set; } = ItemId.All;

        /// <inheritdoc />
        public DateTimeOffset Timestamp { get; set; }

        /// <inheritdoc />
        public byte[]? SerializedBlob { get; set; }

        /// <inheritdoc />
        public AlertId AlertId { get; set; } = null!;

        /// <inheritdoc />
        public AlertType AlertType { get; set; }

        /// <inheritdoc />
        public DateTimeOffset? FromTime { get; set; }

        /// <inheritdoc />
        public DateTimeOffset? ToTime { get; set; }

        /// <inheritdoc />
        public double? AlertScore { get; set; }

        /// <inheritdoc />
        public double InputQuality { get; set; }

        /// <inheritdoc />
        public IEnumerable<(DatatypeId, CollectionInfo)>? CollectionDetails { get; set; }

        /// <inheritdoc />
        public IEnumerable<(DatatypeId, AnalysisInfo)>? AnalysisDetails { get; set; }

        /// <inheritdoc />
        public Guid PluginId { get; set; }

        /// <inheritdoc />
        public Version PluginVersion { get; set; } = new();

        /// <summary>The input the alert was computed from.</summary>
        public IAlertParameter[] InputData { get; set; } = [];

        /// <summary>Id of an alert found by a log search.</summary>
        public LogSearchAlertId? LogSearchAlertId { get; set; }

        /// <summary>The client the alert is for.</summary>
        public ClientAppId? ClientAppId { get; set; }

        /// <summary>The item the client asked about.</summary>
        public ItemId? RequestedItemId { get; set; }

        /// <summary>Name of the event found.</summary>
        public string? EventName { get; set; }

        /// <summary>The search parameters.</summary>
        public string? Parameters { get; set; }

        /// <summary>Details of the event.</summary>
        public string? Details { get; set; }

        /// <summary>When the source reported the event.</summary>
        public DateTimeOffset SourceReported { get; set; }

        /// <summary>The event's source.</summary>
        public string? Source { get; set; }

        /// <summary>What the source found.</summary>
        public string? SourceResults { get; set; }

        /// <summary>Probability of failure, in percent.</summary>
        public int? FailureProbability { get; set; }

        /// <summary>Description of the failure.</summary>
        public string? FailureDescription { get; set; }

        /// <summary>Remaining usefulness, in percent.</summary>
        public int? RemainingUsefulness { get; set; }

        /// <summary>Description of the remaining usefulness.</summary>
        public string? RemainingUsefulnessDescription { get; set; }
    }

    /// <summary>Kinds of alert input.</summary>
    public enum AlertTypes
    {
        /// <summary>Not known.</summary>
        Unknown = 0,

        /// <summary>An alert.</summary>
        Alert = 1,

        /// <summary>An alert asked for by a custom alert request.</summary>
        Custom = 2
    }

    /// <summary>One input of an alert.</summary>
    public interface IAlertParameter
    {
        /// <summary>What the input is.</summary>
        AlertParameter.ParameterTypes ParameterType { get; }
    }

    /// <summary>One input of an alert.</summary>
    public sealed record AlertParameter(AlertParameter.ParameterTypes ParameterType, AlertTypes AlertType, long Number = 0, string? Text = null) : IAlertParameter
    {
        /// <summary>A supporting input.</summary>
        public AlertParameter(ParameterTypes parameterType, long number, string text) : this(parameterType, AlertTypes.Unknown, number, text) { }

        /// <summary>What an input is.</summary>
        public enum ParameterTypes
        {
            /// <summary>The kind of alert.</summary>
            Alert,

            /// <summary>Supporting data.</summary>
            Supporting,

            /// <summary>Information.</summary>
            Info
        }
    }

    /// <summary>The result part of an alert row.</summary>
    public sealed record AlertResult(Guid AlertId, DateTimeOffset Timestamp, TimeSpan TimeZoneOffset, double InputQuality, double AlertScore,
        IAlertParameter[] Parameters, IEnumerable<(DatatypeId, AnalysisInfo)>? AnalysisDetails, double? CollectionDetails);
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler
{
    /// <summary>An item with the client applications that asked for it.</summary>
    public sealed class ItemAndAppIds<T>
    {
        /// <summary>The item.</summary>
        public required T Item { get; init; }

        /// <summary>The client applications that asked for it.</summary>
        public IEnumerable<ClientAppId> ClientAppIds { get; init; } = [];

        /// <summary>The one client application that stands for all, if any.</summary>
        public ClientAppId? SummarizedClientAppId { get; init; }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.ClientRequestHandler
{
    /// <summary>A client's request for a custom alert.</summary>
    public sealed class CustomAlertRequestData
    {
        /// <summary>The client.</summary>
        public required ClientAppId ClientAppId { get; init; }

        /// <summary>The datatype.</summary>
        public required DatatypeId DatatypeId { get; init; }

        /// <summary>The item, or all items.</summary>
        public required ItemId ItemId { get; init; }

        /// <summary>The alert parameters.</summary>
        public IAlertParameters? Parameters { get; init; }

        /// <summary>The request.</summary>
        public required CustomAlertRequestId RequestId { get; init; }

        /// <summary>When it was received.</summary>
        public DateTimeOffset Received { get; init; }

        /// <summary>How long it holds.</summary>
        public TimeSpan Duration { get; init; }

        /// <summary>When it ends.</summary>
        public DateTimeOffset Expires => Received + Duration;

        /// <summary>Creates a request, its parameters given as JSON.</summary>
        public static CustomAlertRequestData Create(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, string parameters,
            CustomAlertRequestId requestId, DateTimeOffset received, TimeSpan duration) => new()
        {
            ClientAppId = clientAppId,
            DatatypeId = datatypeId,
            ItemId = itemId,
            Parameters = JsonConvert.DeserializeObject<AlertParameters>(parameters),
            RequestId = requestId,
            Received = received,
            Duration = duration
        };
    }
}
