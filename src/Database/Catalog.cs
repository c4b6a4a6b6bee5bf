namespace Torritix.TechHub.Analytics.Database.Catalog;

/// <summary>
/// Column names of the CustomAlerts table.
/// </summary>
public static class CustomAlertData
{
    /// <summary>The RequestId column.</summary>
    public const string RequestId = nameof(RequestId);

    /// <summary>The ClientAppId column.</summary>
    public const string ClientAppId = nameof(ClientAppId);

    /// <summary>The DatatypeId column.</summary>
    public const string DatatypeId = nameof(DatatypeId);

    /// <summary>The ItemId column.</summary>
    public const string ItemId = nameof(ItemId);

    /// <summary>The Received column.</summary>
    public const string Received = nameof(Received);

    /// <summary>The Expires column.</summary>
    public const string Expires = nameof(Expires);

    /// <summary>The Duration column.</summary>
    public const string Duration = nameof(Duration);

    /// <summary>The Parameters column.</summary>
    public const string Parameters = nameof(Parameters);
}

/// <summary>
/// Saved alerts: the AlertResults table joined to the AlertRequestingAppIds table.
/// </summary>
public static class SavedAlertData
{
    /// <summary>The AlertResults table.</summary>
    public const string TableName = "AlertResults";

    /// <summary>The AlertRequestingAppIds table.</summary>
    public const string JoinTableName = "AlertRequestingAppIds";

    /// <summary>The primary key column.</summary>
    public const string PrimaryKeyColumnName = RecordId.Id;

    /// <summary>The ClientAppId column.</summary>
    public const string ClientAppId = nameof(ClientAppId);

    /// <summary>The DatatypeId column.</summary>
    public const string DatatypeId = nameof(DatatypeId);

    /// <summary>The ItemId column.</summary>
    public const string ItemId = nameof(ItemId);

    /// <summary>
    /// When the alert was received: its timestamp.
    /// </summary>
    public const string Received = "Timestamp";
}

/// <summary>
/// Columns of the requesting client application tables that name the results row.
/// </summary>
public static class InstrumentedRequestingAppIds
{
    /// <summary>The AnalysisResultsRowId column.</summary>
    public const string AnalysisResultsRowId = nameof(AnalysisResultsRowId);

    /// <summary>The AlertResultsRowId column.</summary>
    public const string AlertResultsRowId = nameof(AlertResultsRowId);
}

/// <summary>
/// Column of the AnalysisIdsReference table that names the instrumentation results row.
/// </summary>
public static class ItemInstrumentedData
{
    /// <summary>The InstrumentationResultsRowId column.</summary>
    public const string InstrumentationResultsRowId = nameof(InstrumentationResultsRowId);
}

/// <summary>
/// The primary key column of the results tables.
/// </summary>
public static class RecordId
{
    /// <summary>The Id column.</summary>
    public const string Id = nameof(Id);
}
