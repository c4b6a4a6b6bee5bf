namespace Torritix.TechHub.Analytics.Database.Catalog;

/// <summary>
/// Column names of the CustomAlerts table.
/// </summary>
public static class CustomAlertData
{
    public const string RequestId = nameof(RequestId);
    public const string ClientAppId = nameof(ClientAppId);
    public const string DatatypeId = nameof(DatatypeId);
    public const string ItemId = nameof(ItemId);
    public const string Received = nameof(Received);
    public const string Expires = nameof(Expires);
    public const string Duration = nameof(Duration);
    public const string Parameters = nameof(Parameters);
}

/// <summary>
/// Saved alerts: the AlertResults table joined to the AlertRequestingAppIds table.
/// </summary>
public static class SavedAlertData
{
    public const string TableName = "AlertResults";
    public const string JoinTableName = "AlertRequestingAppIds";
    public const string PrimaryKeyColumnName = RecordId.Id;
    public const string ClientAppId = nameof(ClientAppId);
    public const string DatatypeId = nameof(DatatypeId);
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
    public const string AnalysisResultsRowId = nameof(AnalysisResultsRowId);
    public const string AlertResultsRowId = nameof(AlertResultsRowId);
}

/// <summary>
/// Column of the AnalysisIdsReference table that names the instrumentation results row.
/// </summary>
public static class ItemInstrumentedData
{
    public const string InstrumentationResultsRowId = nameof(InstrumentationResultsRowId);
}

/// <summary>
/// The primary key column of the results tables.
/// </summary>
public static class RecordId
{
    public const string Id = nameof(Id);
}
