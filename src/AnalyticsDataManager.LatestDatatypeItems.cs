/*
 * Joins analysis results to the requesting-app ids, where result Id equals AnalysisResultsRowId,
 * and streams the matching rows as items. Rows are filtered by time window, client app, datatype
 * and an optional item id, with all conditions combined by AND. It waits for notification support
 * to start, not for WaitToReadAsync, and returns items without row ids. The data set it reads is
 * disposed once enumeration ends.
 */
using System; using System.Collections.Generic; using System.Data; using System.Linq; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using System.Text; using System.Threading; using System.Threading.Tasks; using Torritix.Client.Framework.Common; using Torritix.Client.Framework.Common.Annotations; using Torritix.Client.Framework.Interfaces; using Torritix.TechHub.Common; using Torritix.TechHub.Common.Attributes; using Torritix.TechHub.Common.PluginInterfaces.Analytics; using Torritix.TechHub.Sdk.Common.Identifiers; using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses; using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.DataManager.Interfaces;

namespace Torritix.TechHub.Analytics.DataManager;

[DtpPlugin("{7655467a-8988-4e0b-879a-db79ca2d6c4a}", "Analytics Data Manager Plugin", "Provides access to analytics data and entity methods")]
[DtpPublisher]
[PublishedInterface(typeof(IDataManager))]
[PluginRequires(Id = "{024189cd-e1fe-49a9-b07e-e0d9ac262945}", Version = "2.2.2.7456", AllowDynamicResolving = true)]
public sealed partial class AnalyticsDataManager : BaseDataManager, IDataManager
{
    public async IAsyncEnumerable<IAnalysisDatatypeItem> ReadAllLatestDatatypeItemsAsync(ClientAppId clientAppId, DateTimeOffset fromTime, DateTimeOffset toTime, DatatypeId datatypeId, ItemId itemId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource link = LinkToken(cancellationToken);
        var ct = link.Token;

        await _notificationSupport.WaitForStartAsync(ct);

        // These parameters name only the join columns, so their values are null and typed
        // AnsiString. The results column comes first in the pair, matching the order of the two
        // tables passed to the join read.
        var resultsRowId = await CreateParameterAsync("Id", null, DbType.AnsiString, ct);
        var analysisResultsRowId = await CreateParameterAsync("AnalysisResultsRowId", null, DbType.AnsiString, ct);

        var joinOn = new (IDbDataParameter, IDbDataParameter)[] { (resultsRowId, analysisResultsRowId) };

        var fromSelect = await CreateParameterAsync("Timestamp", fromTime, ct);
        var toSelect = await CreateParameterAsync("Timestamp", toTime, ct);
        var clientAppSelect = await CreateParameterAsync("ClientAppId", clientAppId, ct);
        var datatypeSelect = await CreateParameterAsync("DatatypeId", datatypeId, ct);
        // The operators are literal strings, and the read call joins them with "AND", so a row
        // must meet every condition. Both time bounds are inclusive.
        var where = new List<(IDbDataParameter, string)>{
                        (fromSelect, ">="),
                        (toSelect, "<="),
                        (clientAppSelect, "="),
                        (datatypeSelect, "=") };
        // A specific item id narrows the results to that item; any other id leaves all items in.
        if (itemId is { IsSpecific : true })
        {
            var itemIdSelect = await CreateParameterAsync("ItemId", itemId, ct);
            where.Add((itemIdSelect, "="));
        }

        // ds is declared outside the try so the finally can dispose it. Disposing the async
        // enumerator after an early break also runs that finally.
        DataSet? ds = null;
        try
        {
            ds = await _dataStore.ReadRecordInnerJoinByReferenceAsync(AnalysisResults(), AnalysisRequestingAppIds(), joinOn, where, "AND", ct);

            // An empty or missing result yields nothing.
            if (ds is not { Tables.Count: > 0 } || ds.Tables[0] == null) yield break;

            foreach (var dr in ds.Tables[0].AsEnumerable())
            {
                // Each row is converted only when the caller requests the next item. No explicit
                // cancellation check runs between rows.
                yield return await CreateAnalysisDatatypeItemAsync(dr, ct);
            }
        }
        finally
        {
            ds?.Dispose();
        }
    }
}
