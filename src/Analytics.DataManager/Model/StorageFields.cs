namespace Torritix.TechHub.Analytics.DataManager.Model;

/// <summary>
/// Column names of the custom alert and stream alert tables.
/// </summary>
public static class StorageFields
{
    public const string ClientAppId = nameof(ClientAppId);
    public const string DatatypeId = nameof(DatatypeId);
    public const string ItemId = nameof(ItemId);
    public const string RequestId = nameof(RequestId);
    public const string Parameters = nameof(Parameters);
    public const string Received = nameof(Received);
    public const string Expires = nameof(Expires);
    public const string Duration = nameof(Duration);
    public const string AlertId = nameof(AlertId);
    public const string EventName = nameof(EventName);
    public const string Details = nameof(Details);
    public const string SourceReported = nameof(SourceReported);
    public const string ReportedTime = nameof(ReportedTime);
    public const string Source = nameof(Source);
    public const string SourceResults = nameof(SourceResults);
    public const string FailureProbability = nameof(FailureProbability);
    public const string FailureDescription = nameof(FailureDescription);
    public const string RemainingUsefulness = nameof(RemainingUsefulness);
    public const string RemainingUsefulnessDescription = nameof(RemainingUsefulnessDescription);
}
