// Stand-in for the Torritix framework and TechHub SDK utilities, not the real ones.
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common.Logging;
using Torritix.TechHub.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;

namespace Torritix.Client.Framework.Common
{
    /// <summary>Runs an action when disposed; logs what it throws.</summary>
    public sealed class Disposable(Action action, Log log) : IDisposable
    {
        /// <inheritdoc />
        public void Dispose()
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                log.Error(e, "A dispose action failed");
            }
        }
    }
}

namespace Torritix.Client.Framework.Common.Extensions
{
    /// <summary>Helpers for events and tasks.</summary>
    public static class FrameworkExtensions
    {
        /// <summary>Raises an event to each subscriber; one that throws does not stop the others.</summary>
        public static void SafeInvoke<T>(this object owner, EventHandler<T>? handler, object? sender, T args)
        {
            foreach (var subscriber in handler?.GetInvocationList().Cast<EventHandler<T>>() ?? [])
            {
                try
                {
                    subscriber(sender ?? owner, args);
                }
                catch (Exception)
                {
                    // A subscriber's failure is its own.
                }
            }
        }

        /// <summary>Waits for the task, or stops when the source is cancelled.</summary>
        public static Task StopWith(this Task task, CancellationTokenSource? source) => task.WaitAsync(source?.Token ?? new CancellationToken(true));
    }
}

namespace Torritix.TechHub.Common.Utilities
{
    /// <summary>Helpers for dates.</summary>
    public static class DateTimeOffsetExtensions
    {
        /// <summary>The date as the data store keeps it: sortable, UTC.</summary>
        public static string ToUtcFormatString(this DateTimeOffset value) => DataStore.FormatDate(value);
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>The parameters of a query string, as in "cpu?Guid=...".</summary>
    public sealed class QueryString
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>A parameter's value, or null.</summary>
        public string? this[string name] => _values.GetValueOrDefault(name);

        /// <summary>Parses the query string part of a text.</summary>
        public static QueryString Parse(string text)
        {
            var result = new QueryString();
            var query = text.IndexOf('?') is var start and >= 0 ? text[(start + 1)..] : string.Empty;
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                result._values[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            }

            return result;
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Constants
{
    /// <summary>Names of query string parameters.</summary>
    public static class QueryStringParameterNames
    {
        /// <summary>An item's Guid.</summary>
        public const string Guid = "Guid";
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities
{
    /// <summary>Runs work in a transaction of the data stores it touches.</summary>
    public static class Using
    {
        private static readonly AsyncLocal<StorageTransaction?> Ambient = new();

        /// <summary>The transaction the caller runs in, if any.</summary>
        public static StorageTransaction? Current => Ambient.Value;

        /// <summary>Runs the action in a transaction: committed when it ends, rolled back when it throws.</summary>
        public static async Task ResolveXInTransactionFromPoolAsync(Func<StorageTransaction, Task> action)
        {
            await using var transaction = new StorageTransaction();
            Ambient.Value = transaction;
            try
            {
                await action(transaction);
                await transaction.CommitAsync();
            }
            finally
            {
                Ambient.Value = null;
            }
        }
    }

    /// <summary>One transaction per data store touched, committed together.</summary>
    public sealed class StorageTransaction : IAsyncDisposable
    {
        private readonly Dictionary<string, (SqliteConnection, SqliteTransaction)> _enlisted = [];

        /// <summary>The connection and transaction for a data store, begun on first use.</summary>
        public async Task<(SqliteConnection, SqliteTransaction)> EnlistAsync(string connectionString, CancellationToken cancellationToken)
        {
            if (!_enlisted.TryGetValue(connectionString, out var pair))
            {
                var connection = new SqliteConnection(connectionString);
                await connection.OpenAsync(cancellationToken);
                pair = (connection, (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken));
                _enlisted[connectionString] = pair;
            }

            return pair;
        }

        /// <summary>Commits every enlisted transaction.</summary>
        public async Task CommitAsync()
        {
            foreach (var (_, transaction) in _enlisted.Values)
            {
                await transaction.CommitAsync();
            }
        }

        /// <summary>Rolls back what was not committed and closes the connections.</summary>
        public async ValueTask DisposeAsync()
        {
            foreach (var (connection, transaction) in _enlisted.Values)
            {
                await transaction.DisposeAsync();
                await connection.DisposeAsync();
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    /// <summary>Rebuilds saved items from their rows.</summary>
    public static class ItemSerializerNonGeneric
    {
        /// <summary>A custom alert request from its row.</summary>
        public static CustomAlertRequestData? RehydrateCustomAlertRequest(DataRow row) =>
            CustomAlertRequestData.Create(new ClientAppId(row.Field<string>("ClientAppId")!), new DatatypeId(row.Field<string>("DatatypeId")!),
                new ItemId(row.Field<string>("ItemId") ?? string.Empty), row.Field<string>("Parameters")!, new CustomAlertRequestId(row.Field<string>("RequestId")!),
                DataStore.ParseDate(row.Field<string>("Received")!),
                TimeSpan.Parse(row.Field<string>("Duration")!, CultureInfo.InvariantCulture));
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    /// <summary>Reads fields of data rows.</summary>
    public static class DataRowExtensions
    {
        /// <summary>An integer field.</summary>
        public static long GetIntegerField(this DataRow row, string name) => Convert.ToInt64(row[name], CultureInfo.InvariantCulture);
    }

    /// <summary>Helpers for asynchronous sequences.</summary>
    public static class AsyncEnumerableExtensions
    {
        /// <summary>Joins an asynchronous sequence to a sequence in memory on equal keys.</summary>
        public static IAsyncEnumerable<TResult> Join<TOuter, TInner, TKey, TResult>(this IAsyncEnumerable<TOuter> outer, IEnumerable<TInner> inner,
            Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector, Func<TOuter, TInner, TResult> resultSelector) =>
            outer.Join(inner.ToAsyncEnumerable(), outerKeySelector, innerKeySelector, resultSelector);
    }
}

namespace Torritix.TechHub.Analytics.Datatypes.Utilities
{
    using Torritix.TechHub.Sdk.Common.Utilities.Extensions;

    /// <summary>Reads the fields of datatype rows, failing on a missing one.</summary>
    public static class DatatypeRowExtensions
    {
        /// <summary>A text field, or null.</summary>
        public static string? GetStringField(this DataRow row, string name) => row[name] as string;

        /// <summary>A text field.</summary>
        public static string GetMandatoryStringField(this DataRow row, string name) =>
            row[name] as string ?? throw new InvalidDataException($"Field {name} is missing");

        /// <summary>A text field.</summary>
        public static Task<string> GetMandatoryStringFieldAsync(this DataRow row, string name, CancellationToken ct) => Task.FromResult(row.GetMandatoryStringField(name));

        /// <summary>A Guid field.</summary>
        public static Guid GetMandatoryGuidField(this DataRow row, string name) => Guid.Parse(row.GetMandatoryStringField(name));

        /// <summary>An integer field.</summary>
        public static long GetMandatoryIntegerField(this DataRow row, string name) => row.GetIntegerField(name);

        /// <summary>An integer field.</summary>
        public static long GetMandatoryInt64Field(this DataRow row, string name) => row.GetMandatoryIntegerField(name);

        /// <summary>A double field.</summary>
        public static double GetMandatoryDoubleField(this DataRow row, string name) => Convert.ToDouble(row[name], CultureInfo.InvariantCulture);

        /// <summary>A date field.</summary>
        public static DateTimeOffset GetMandatoryDateTimeOffsetField(this DataRow row, string name) => DataStore.ParseDate(row.GetMandatoryStringField(name));

        /// <summary>A time span field.</summary>
        public static TimeSpan GetMandatoryTimeSpanField(this DataRow row, string name) => TimeSpan.Parse(row.GetMandatoryStringField(name), CultureInfo.InvariantCulture);
    }
}

namespace Torritix.TechHub.Sdk.Analytics.DataManager
{
    /// <summary>Turns serialized content into the type a datatype names.</summary>
    public static class TypeSafeDispatcher
    {
        /// <summary>The content, read as JSON into the type.</summary>
        public static object? GetTyped(Type type, byte[] bytes) => JsonConvert.DeserializeObject(Encoding.UTF8.GetString(bytes), type);
    }
}
