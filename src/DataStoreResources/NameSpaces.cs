using Torritix.TechHub.Analytics.DataManager.Entity;
using Torritix.TechHub.Analytics.DataManager.Repository;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;

namespace Torritix.TechHub.Analytics.DataManager.DataStoreResources;

/// <summary>
/// A datatype's saved analysis data: the table and the datatype.
/// </summary>
/// <param name="TableName">The table that holds the data</param>
/// <param name="DatatypeId">The datatype</param>
public sealed record DatatypeNameSpace(string TableName, DatatypeId DatatypeId);

/// <summary>
/// Names the data store resources of the analytics data.
/// </summary>
public static class NameSpaces
{
    /// <summary>
    /// The namespace of a datatype's saved analysis data.
    /// </summary>
    /// <param name="datatypeId">The datatype</param>
    /// <returns>The namespace</returns>
    public static DatatypeNameSpace DatatypeReference(DatatypeId datatypeId) => new(AnalyticsDataFields.AnalysisResultsName, datatypeId);

    /// <summary>
    /// The resource that reads the data of a namespace.
    /// </summary>
    /// <param name="nameSpace">The namespace</param>
    /// <param name="dataStore">The data store that holds it</param>
    /// <param name="cancellationToken">Cancels the operation</param>
    /// <returns>The resource</returns>
    public static Task<DatatypeResource> GetResource(DatatypeNameSpace nameSpace, DataStore dataStore, CancellationToken cancellationToken)
    {
        // The rest of this method does not wait on anything, so this is the only place the token
        // is checked. A request already cancelled fails here instead of returning a resource.
        cancellationToken.ThrowIfCancellationRequested();
        // A namespace made by DatatypeReference always names the AnalysisResults table. The task
        // is already complete when returned.
        return Task.FromResult(new DatatypeResource(dataStore, dataStore.GetTableReference(nameSpace.TableName), nameSpace.DatatypeId));
    }
}
