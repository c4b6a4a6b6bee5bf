/*
 * Streams the stored analysis results for one datatype inside an inclusive time window, each
 * paired with its row id. It links the caller's token, awaits WaitToReadAsync, builds the filter
 * parameters, and reads every matching record in a single data-store call. Each row is then turned
 * into an item only when the caller asks for the next element.
 */
using System; using System.Collections.Generic; using System.Data; using System.Linq; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using System.Text; using System.Threading; using System.Threading.Tasks; using Torritix.Client.Framework.Common; using Torritix.Client.Framework.Common.Annotations; using Torritix.Client.Framework.Interfaces; using Torritix.TechHub.Common; using Torritix.TechHub.Common.Attributes; using Torritix.TechHub.Common.PluginInterfaces.Analytics; using Torritix.TechHub.Sdk.Common.Identifiers; using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses; using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Analytics.DataManager;
public sealed partial class AnalyticsDataManager
{
    public async IAsyncEnumerable<(long Rowid, IAnalysisDatatypeItem Item)> ReadDatatypeItemsAsync(ItemId itemId, DatatypeId datatypeId, DateTimeOffset from, DateTimeOffset to, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource link = LinkToken(cancellationToken);
        var ct = link.Token;

        await WaitToReadAsync(ct);

        var fromSelect = await CreateParameterAsync("Timestamp", from, ct);
        var toSelect = await CreateParameterAsync("Timestamp", to, ct);
        var datatypeSelect = await CreateParameterAsync("DatatypeId", datatypeId, ct);
        var where = new List<(IDbDataParameter, string)>{
                        (fromSelect, GreaterThanOrEqual),
                        (toSelect, LessThanOrEqual),
                        (datatypeSelect, Equal) };

        // A non-specific item id adds no ItemId condition, so results for every item that matches
        // the datatype and window are returned.
        if (itemId is { IsSpecific: true })
        {
            var itemIdSelect = await CreateParameterAsync("ItemId", itemId, ct);
            where.Add((itemIdSelect, Equal));
        }

        var ds = await _dataStore.ReadRecordAsync(AnalysisResults(), where, ct: ct);

        // A missing data set, one with no tables, or a null first table produces an empty sequence
        // instead of an exception.
        if (ds is not { Tables.Count: > 0 } || ds.Tables[0] == null) yield break;

        foreach (var dr in ds.Tables[0].AsEnumerable())
        {
            // Cancellation ends the enumeration without throwing, and rows already yielded stay
            // with the caller.
            if (ct.IsCancellationRequested) break;

            // Unboxing with (long) only works when the Id column holds an Int64. Any other stored
            // type throws InvalidCastException.
            yield return ((long)dr["Id"]!, await CreateAnalysisDatatypeItemAsync(dr, ct));
        }
    }
}
