namespace Torritix.TechHub.Analytics.Database.Telemetry;

/// <summary>
/// Column names of the AnalysisResults table.
/// </summary>
public static class AnalysisResults
{
    public const string DatatypeId = nameof(DatatypeId);
    public const string ItemId = nameof(ItemId);
    public const string Timestamp = nameof(Timestamp);
    public const string Value = nameof(Value);
    public const string FromTime = nameof(FromTime);
    public const string ToTime = nameof(ToTime);
    public const string AnalysisId = nameof(AnalysisId);
    public const string AnalysisType = nameof(AnalysisType);
    public const string AnalysisScore = nameof(AnalysisScore);
    public const string InputQuality = nameof(InputQuality);
    public const string CollectionDetails = nameof(CollectionDetails);
    public const string PluginId = nameof(PluginId);
    public const string PluginVersion = nameof(PluginVersion);
}
