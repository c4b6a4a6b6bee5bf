namespace Torritix.TechHub.Analytics.Database.Telemetry;

/// <summary>
/// Column names of the AnalysisResults table.
/// </summary>
public static class AnalysisResults
{
    /// <summary>The DatatypeId column.</summary>
    public const string DatatypeId = nameof(DatatypeId);

    /// <summary>The ItemId column.</summary>
    public const string ItemId = nameof(ItemId);

    /// <summary>The Timestamp column.</summary>
    public const string Timestamp = nameof(Timestamp);

    /// <summary>The Value column.</summary>
    public const string Value = nameof(Value);

    /// <summary>The FromTime column.</summary>
    public const string FromTime = nameof(FromTime);

    /// <summary>The ToTime column.</summary>
    public const string ToTime = nameof(ToTime);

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

    /// <summary>The PluginId column.</summary>
    public const string PluginId = nameof(PluginId);

    /// <summary>The PluginVersion column.</summary>
    public const string PluginVersion = nameof(PluginVersion);
}
