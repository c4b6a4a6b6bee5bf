namespace Torritix.TechHub.Analytics.DataManager.Entity;

/// <summary>
/// Names of the analytics tables and their columns.
/// </summary>
public static class AnalyticsDataFields
{
    public const string AnalysisResultsName = "AnalysisResults";
    public const string AlertResultsName = "AlertResults";
    public const string AnalysisIdsReferenceName = "AnalysisIdsReference";
    public const string AlertIdsReferenceName = "AlertIdsReference";

    public const string Id = nameof(Id);
    public const string DatatypeId = nameof(DatatypeId);
    public const string ItemId = nameof(ItemId);
    public const string Value = nameof(Value);
    public const string FromTime = nameof(FromTime);
    public const string ToTime = nameof(ToTime);
    public const string Timestamp = nameof(Timestamp);
    public const string TimeZoneOffset = nameof(TimeZoneOffset);
    public const string AnalysisId = nameof(AnalysisId);
    public const string AnalysisType = nameof(AnalysisType);
    public const string AnalysisScore = nameof(AnalysisScore);
    public const string InputQuality = nameof(InputQuality);
    public const string CollectionDetails = nameof(CollectionDetails);
    public const string AnalysisDetails = nameof(AnalysisDetails);
    public const string PluginId = nameof(PluginId);
    public const string PluginVersion = nameof(PluginVersion);
    public const string AlertId = nameof(AlertId);
    public const string AlertType = nameof(AlertType);
    public const string AlertScore = nameof(AlertScore);
    public const string Parameters = nameof(Parameters);
    public const string ClientAppId = nameof(ClientAppId);
    public const string AnalysisResultsRowId = nameof(AnalysisResultsRowId);
    public const string AlertResultsRowId = nameof(AlertResultsRowId);
    public const string InstrumentationResultsRowId = nameof(InstrumentationResultsRowId);
    public const string TableName = nameof(TableName);
    public const string ResultsRowId = nameof(ResultsRowId);
    public const string Name = nameof(Name);
    public const string Version = nameof(Version);
    public const string State = nameof(State);
    public const string RequestId = nameof(RequestId);
    public const string Received = nameof(Received);
    public const string Expires = nameof(Expires);
    public const string Duration = nameof(Duration);
    public const string Content = nameof(Content);
}
