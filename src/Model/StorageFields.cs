namespace Torritix.TechHub.Analytics.DataManager.Model;

/// <summary>
/// Column names of the custom alert and stream alert tables.
/// </summary>
public static class StorageFields
{
    /// <summary>The ClientAppId column.</summary>
    public const string ClientAppId = nameof(ClientAppId);

    /// <summary>The DatatypeId column.</summary>
    public const string DatatypeId = nameof(DatatypeId);

    /// <summary>The ItemId column.</summary>
    public const string ItemId = nameof(ItemId);

    /// <summary>The RequestId column.</summary>
    public const string RequestId = nameof(RequestId);

    /// <summary>The Parameters column.</summary>
    public const string Parameters = nameof(Parameters);

    /// <summary>The Received column.</summary>
    public const string Received = nameof(Received);

    /// <summary>The Expires column.</summary>
    public const string Expires = nameof(Expires);

    /// <summary>The Duration column.</summary>
    public const string Duration = nameof(Duration);

    /// <summary>The AlertId column.</summary>
    public const string AlertId = nameof(AlertId);

    /// <summary>The EventName column.</summary>
    public const string EventName = nameof(EventName);

    /// <summary>The Details column.</summary>
    public const string Details = nameof(Details);

    /// <summary>The SourceReported column.</summary>
    public const string SourceReported = nameof(SourceReported);

    /// <summary>The ReportedTime column.</summary>
    public const string ReportedTime = nameof(ReportedTime);

    /// <summary>The Source column.</summary>
    public const string Source = nameof(Source);

    /// <summary>The SourceResults column.</summary>
    public const string SourceResults = nameof(SourceResults);

    /// <summary>The FailureProbability column.</summary>
    public const string FailureProbability = nameof(FailureProbability);

    /// <summary>The FailureDescription column.</summary>
    public const string FailureDescription = nameof(FailureDescription);

    /// <summary>The RemainingUsefulness column.</summary>
    public const string RemainingUsefulness = nameof(RemainingUsefulness);

    /// <summary>The RemainingUsefulnessDescription column.</summary>
    public const string RemainingUsefulnessDescription = nameof(RemainingUsefulnessDescription);
}
