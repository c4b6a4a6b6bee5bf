namespace Torritix.TechHub.Analytics.DataManager.Entity;

/// <summary>
/// Names of the analytics tables and their columns.
/// </summary>
public static class AnalyticsDataFields
{
    /// <summary>The AnalysisResults table.</summary>
    public const string AnalysisResultsName = "AnalysisResults";

    /// <summary>The AlertResults table.</summary>
    public const string AlertResultsName = "AlertResults";

    /// <summary>The AnalysisIdsReference table.</summary>
    public const string AnalysisIdsReferenceName = "AnalysisIdsReference";

    /// <summary>The AlertIdsReference table.</summary>
    public const string AlertIdsReferenceName = "AlertIdsReference";

    /// <summary>The Id column.</summary>
    public const string Id = nameof(Id);

    /// <summary>The DatatypeId column.</summary>
    public const string DatatypeId = nameof(DatatypeId);

    /// <summary>The ItemId column.</summary>
    public const string ItemId = nameof(ItemId);

    /// <summary>The Value column.</summary>
    public const string Value = nameof(Value);

    /// <summary>The FromTime column.</summary>
    public const string FromTime = nameof(FromTime);

    /// <summary>The ToTime column.</summary>
    public const string ToTime = nameof(ToTime);

    /// <summary>The Timestamp column.</summary>
    public const string Timestamp = nameof(Timestamp);

    /// <summary>The TimeZoneOffset column.</summary>
    public const string TimeZoneOffset = nameof(TimeZoneOffset);

    /// <summary>The AnalysisId column.</summary>
    public const string AnalysisId = nameof(AnalysisId);

    /// <summary>The AnalysisType column.</summary>
    public const string AnalysisType = nameof(AnalysisType);

    /// <summary>The AnalysisScore column.</summary>
    public const string AnalysisScore = nameof(AnalysisScore);

    /// <summary>The InputQuality column.</summary>
    public const string InputQuality = nameof(InputQuality);

    /// <summary>The CollectionDetails column.</summary>
    public const string CollectionDetails = nameof(CollectionDetails);

    /// <summary>The AnalysisDetails column.</summary>
    public const string AnalysisDetails = nameof(AnalysisDetails);

    /// <summary>The PluginId column.</summary>
    public const string PluginId = nameof(PluginId);

    /// <summary>The PluginVersion column.</summary>
    public const string PluginVersion = nameof(PluginVersion);

    /// <summary>The AlertId column.</summary>
    public const string AlertId = nameof(AlertId);

    /// <summary>The AlertType column.</summary>
    public const string AlertType = nameof(AlertType);

    /// <summary>The AlertScore column.</summary>
    public const string AlertScore = nameof(AlertScore);

    /// <summary>The Parameters column.</summary>
    public const string Parameters = nameof(Parameters);

    /// <summary>The ClientAppId column.</summary>
    public const string ClientAppId = nameof(ClientAppId);

    /// <summary>The AnalysisResultsRowId column.</summary>
    public const string AnalysisResultsRowId = nameof(AnalysisResultsRowId);

    /// <summary>The AlertResultsRowId column.</summary>
    public const string AlertResultsRowId = nameof(AlertResultsRowId);

    /// <summary>The InstrumentationResultsRowId column.</summary>
    public const string InstrumentationResultsRowId = nameof(InstrumentationResultsRowId);

    /// <summary>The TableName column.</summary>
    public const string TableName = nameof(TableName);

    /// <summary>The ResultsRowId column.</summary>
    public const string ResultsRowId = nameof(ResultsRowId);

    /// <summary>The Name column.</summary>
    public const string Name = nameof(Name);

    /// <summary>The Version column.</summary>
    public const string Version = nameof(Version);

    /// <summary>The State column.</summary>
    public const string State = nameof(State);

    /// <summary>The RequestId column.</summary>
    public const string RequestId = nameof(RequestId);

    /// <summary>The Received column.</summary>
    public const string Received = nameof(Received);

    /// <summary>The Expires column.</summary>
    public const string Expires = nameof(Expires);

    /// <summary>The Duration column.</summary>
    public const string Duration = nameof(Duration);

    /// <summary>The Content column.</summary>
    public const string Content = nameof(Content);
}
