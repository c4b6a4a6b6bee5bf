using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Analytics.DataManager.Model;

/// <summary>
/// A client application that asked for an item's analysis data.
/// </summary>
/// <param name="AppId">The client application</param>
/// <param name="DatatypeId">The datatype of the analysis data</param>
/// <param name="ItemId">The item</param>
public sealed record AnalysisRequestingAppEntry(ClientAppId AppId, DatatypeId DatatypeId, ItemId ItemId);
