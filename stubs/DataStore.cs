// Stand-in for the Torritix TechHub SDK data store, not the real SDK: real SQL on a SQLite file through Microsoft.Data.Sqlite.
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Torritix.TechHub.Sdk.Common.Utilities;

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;

/// <summary>What a column may hold.</summary>
public enum ColumnConstraint
{
    /// <summary>May be null.</summary>
    Null,

    /// <summary>Not null.</summary>
    NotNull,

    /// <summary>The primary key.</summary>
    PrimaryKey
}

/// <summary>How a table is created.</summary>
public enum CreationDisposition
{
    /// <summary>Created unless it exists.</summary>
    CreateIfNotExists
}

/// <summary>How an index is created.</summary>
public enum UniqueIndexBehavior
{
    /// <summary>A unique index.</summary>
    CreateIfUnique
}

/// <summary>A comparison in a read.</summary>
public enum ReadOperations
{
    /// <summary>=</summary>
    Equals,

    /// <summary>&gt;=</summary>
    GreaterThanOrEqual,

    /// <summary>&lt;</summary>
    LessThan
}

/// <summary>A column of a table.</summary>
public sealed record ColumnInfo(string Name, Type Type, ColumnConstraint Constraint);

/// <summary>A table's version.</summary>
public sealed record VersionInfo(int Major, int Minor, int Build, int Revision);

/// <summary>A table created in the data store.</summary>
public sealed record RegisteredObject(string Name, VersionInfo Version, IReadOnlyList<ColumnInfo> Columns)
{
    /// <inheritdoc />
    public override string ToString() => Name;
}

/// <summary>A plug-in's data store: one SQLite file.</summary>
public sealed class DataStore(string path)
{
    private const string DateFormat = "yyyy-MM-ddTHH:mm:ss.fffffffZ";
    private static readonly string[] Operators = ["=", "<>", "!=", "<", "<=", ">", ">="];
    private readonly string _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
    private readonly Dictionary<string, RegisteredObject> _tables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Text of a date as the store keeps it: sortable, UTC.</summary>
    public static string FormatDate(DateTimeOffset value) => value.UtcDateTime.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>A parameter for a column, its value as the store keeps it.</summary>
    public static IDbDataParameter CreateParameter(string name, object? value, DbType? dbType = null)
    {
        var parameter = new SqliteParameter(name, value switch
        {
            null => DBNull.Value,
            string or long or int or double or byte[] => value,
            DateTimeOffset date => FormatDate(date),
            DateTime date => FormatDate(date.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(date, TimeSpan.Zero) : new DateTimeOffset(date)),
            TimeSpan span => span.ToString("c", CultureInfo.InvariantCulture),
            Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture),
            bool b => b ? 1L : 0L,
            _ => value.ToString()
        });
        if (dbType is { } type && value is not null)
        {
            parameter.DbType = type;
        }

        return parameter;
    }

    /// <summary>Reads a date as the store keeps it.</summary>
    public static DateTimeOffset ParseDate(string text) => DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    /// <summary>Reads a date as the store keeps it.</summary>
    public Task<DateTimeOffset> ParseDateTimeDbFormatAsync(string? text, CancellationToken cancellationToken = default) => Task.FromResult(ParseDate(text!));

    /// <summary>Creates a table unless it exists.</summary>
    public async Task<RegisteredObject> CreateTableReferenceAsync(string name, VersionInfo version, IEnumerable<ColumnInfo> columns,
        CreationDisposition disposition, CancellationToken cancellationToken)
    {
        var table = new RegisteredObject(name, version, columns.ToList());
        var definitions = table.Columns.Select(c => $"{Quote(c.Name)} {SqlType(c.Type)}" + c.Constraint switch
        {
            ColumnConstraint.PrimaryKey => " PRIMARY KEY NOT NULL",
            ColumnConstraint.NotNull => " NOT NULL",
            _ => string.Empty
        });
        await ExecuteAsync($"CREATE TABLE IF NOT EXISTS {Quote(name)} ({string.Join(", ", definitions)})", [], cancellationToken);
        lock (_tables)
        {
            _tables[name] = table;
        }

        return table;
    }

    /// <summary>A table created before, by name.</summary>
    public RegisteredObject GetTableReference(string name)
    {
        lock (_tables)
        {
            return _tables.TryGetValue(name, out var table) ? table : throw new KeyNotFoundException($"Table {name} is not registered");
        }
    }

    /// <summary>Adds an index over the parameters' columns.</summary>
    public Task AddIndexByReferenceAsync(RegisteredObject table, IEnumerable<IDbDataParameter> columns, UniqueIndexBehavior behavior,
        CancellationToken cancellationToken)
    {
        var names = columns.Select(c => c.ParameterName).ToList();
        var index = Quote($"IX_{table.Name}_{string.Join("_", names)}");
        return ExecuteAsync($"CREATE UNIQUE INDEX IF NOT EXISTS {index} ON {Quote(table.Name)} ({string.Join(", ", names.Select(Quote))})", [],
            cancellationToken);
    }

    /// <summary>Inserts a row; returns the rows added.</summary>
    public Task<int> CreateRecordByReferenceAsync(RegisteredObject table, IEnumerable<IDbDataParameter> parameters, CancellationToken cancellationToken)
    {
        var list = parameters.ToList();
        var values = Enumerable.Range(0, list.Count).Select(i => $"@p{i}");
        return ExecuteAsync(
            $"INSERT INTO {Quote(table.Name)} ({string.Join(", ", list.Select(p => Quote(p.ParameterName)))}) VALUES ({string.Join(", ", values)})",
            list.Select(p => p.Value), cancellationToken);
    }

    /// <summary>Updates the rows whose key column equals the key's value; returns the rows changed.</summary>
    public Task<int> UpdateRecordByReferenceAsync(RegisteredObject table, IDbDataParameter key, IEnumerable<IDbDataParameter> parameters,
        CancellationToken cancellationToken)
    {
        var list = parameters.ToList();
        var set = list.Select((p, i) => $"{Quote(p.ParameterName)} = @p{i}");
        return ExecuteAsync($"UPDATE {Quote(table.Name)} SET {string.Join(", ", set)} WHERE {Quote(key.ParameterName)} = @p{list.Count}",
            list.Select(p => p.Value).Append(key.Value), cancellationToken);
    }

    /// <summary>Deletes the rows whose column compares to the value; returns the rows deleted.</summary>
    public Task<int> DeleteRecordByReferenceAsync(RegisteredObject table, IDbDataParameter parameter, string comparison,
        CancellationToken cancellationToken = default)
    {
        var args = new List<object?>();
        var where = Condition([(parameter, comparison)], "AND", args, [table]);
        return ExecuteAsync($"DELETE FROM {Quote(table.Name)}{Where(where)}", args, cancellationToken);
    }

    /// <summary>Reads the rows that match every comparison.</summary>
    public Task<DataSet> ReadRecordAsync(RegisteredObject table, IEnumerable<(IDbDataParameter, string)> where, string conjunction = "AND",
        CancellationToken ct = default) => ReadRecordByReferenceAsync(table, where, conjunction, ct);

    /// <summary>Reads the rows that match the comparisons, joined by the conjunction (AND when null).</summary>
    public Task<DataSet> ReadRecordByReferenceAsync(RegisteredObject table, IEnumerable<(IDbDataParameter Parameter, string Operator)> parameters,
        string? conjunction = "AND", CancellationToken cancellationToken = default)
    {
        var args = new List<object?>();
        var where = Condition(parameters, conjunction, args, [table]);
        return QueryAsync($"SELECT * FROM {Quote(table.Name)}{Where(where)}", args, [table], cancellationToken);
    }

    /// <summary>Reads the rows that match every criterion.</summary>
    public Task<DataSet> ReadRecordListAsync(RegisteredObject table, IEnumerable<(IDbDataParameter Parameter, ReadOperations Operation)> criteria,
        CancellationToken cancellationToken) =>
        ReadRecordByReferenceAsync(table, criteria.Select(c => (c.Parameter, c.Operation switch
        {
            ReadOperations.GreaterThanOrEqual => ">=",
            ReadOperations.LessThan => "<",
            _ => "="
        })), "AND", cancellationToken);

    /// <summary>Reads every row.</summary>
    public DataSet ReadAllRecords(RegisteredObject table) =>
        QueryAsync($"SELECT * FROM {Quote(table.Name)}", [], [table], CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Reads the rows of a table joined to another on pairs of columns, that match the comparisons.</summary>
    public Task<DataSet> ReadRecordInnerJoinByReferenceAsync(RegisteredObject table, RegisteredObject joinTable,
        IEnumerable<(IDbDataParameter, IDbDataParameter)> joinOn, IEnumerable<(IDbDataParameter, string)> where, string conjunction,
        CancellationToken cancellationToken)
    {
        var on = joinOn.Select(j => $"{Quote(table.Name)}.{Quote(j.Item1.ParameterName)} = {Quote(joinTable.Name)}.{Quote(j.Item2.ParameterName)}");
        var args = new List<object?>();
        var condition = Condition(where, conjunction, args, [table, joinTable]);
        return QueryAsync($"SELECT {Quote(table.Name)}.*, {Quote(joinTable.Name)}.* FROM {Quote(table.Name)} INNER JOIN {Quote(joinTable.Name)} ON " +
            string.Join(" AND ", on) + Where(condition), args, [table, joinTable], cancellationToken);
    }

    /// <summary>
    /// Reads the rows of a table joined to another (the join table's column equal to the table's key column), that match the comparisons
    /// and the date comparisons.
    /// </summary>
    public Task<DataSet> ReadRecordByJoinReferenceAsync(string joinTableName, string tableName, string columnNames, string[] keyColumnNames,
        IEnumerable<(IDbDataParameter Param, string Operator)> comparisons, string? joinType, string conjunction, string groupConjunction,
        IEnumerable<(IDbDataParameter Param, string Operator)> dateComparisons, CancellationToken cancellationToken)
    {
        RegisteredObject table = GetTableReference(tableName), joinTable = GetTableReference(joinTableName);
        var args = new List<object?>();
        var groups = new[] { Condition(comparisons, conjunction, args, [table, joinTable]), Condition(dateComparisons, conjunction, args, [table, joinTable]) };
        var where = Where(string.Join($" {Join(groupConjunction)} ", groups.Where(g => g.Length > 0)));
        return QueryAsync($"SELECT {Quote(tableName)}.*, {Quote(joinTableName)}.* FROM {Quote(tableName)} {joinType ?? "INNER"} JOIN " +
            $"{Quote(joinTableName)} ON {Quote(joinTableName)}.{Quote(columnNames)} = {Quote(tableName)}.{Quote(keyColumnNames[0])}{where}",
            args, [table, joinTable], cancellationToken);
    }

    private static string Quote(string name) => $"\"{name.Replace("\"", "\"\"")}\"";

    private static string Join(string? conjunction) =>
        (conjunction ?? "AND").ToUpperInvariant() is var c && c is "AND" or "OR" ? c : throw new ArgumentException($"Unknown conjunction {conjunction}");

    private static string SqlType(Type type) =>
        type == typeof(long) || type == typeof(int) ? "INTEGER" : type == typeof(double) ? "REAL" : type == typeof(byte[]) ? "BLOB" : "TEXT";

    private static string Where(string condition) => condition.Length == 0 ? string.Empty : $" WHERE {condition}";

    // "(a = @p0 AND b >= @p1)", or nothing for no comparison; each column named by the first table that has it.
    private static string Condition(IEnumerable<(IDbDataParameter Parameter, string Operator)> parameters, string? conjunction, List<object?> args,
        RegisteredObject[] tables)
    {
        var terms = new List<string>();
        foreach (var (parameter, comparison) in parameters)
        {
            if (!Operators.Contains(comparison))
            {
                throw new ArgumentException($"Unknown comparison {comparison}");
            }

            var table = tables.FirstOrDefault(t => t.Columns.Any(c => c.Name.Equals(parameter.ParameterName, StringComparison.OrdinalIgnoreCase)));
            var column = (table is null ? string.Empty : Quote(table.Name) + ".") + Quote(parameter.ParameterName);
            terms.Add($"{column} {comparison} @p{args.Count}");
            args.Add(parameter.Value);
        }

        return terms.Count == 0 ? string.Empty : $"({string.Join($" {Join(conjunction)} ", terms)})";
    }

    private async Task<int> ExecuteAsync(string sql, IEnumerable<object?> args, CancellationToken cancellationToken)
    {
        var (connection, command) = await OpenAsync(sql, args, cancellationToken);
        await using (connection)
        await using (command)
        {
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    // Fills a data set, its columns typed from the tables' declared columns: integers, doubles and blobs as such, the rest as text.
    private async Task<DataSet> QueryAsync(string sql, IEnumerable<object?> args, RegisteredObject[] tables, CancellationToken cancellationToken)
    {
        var (connection, command) = await OpenAsync(sql, args, cancellationToken);
        await using (connection)
        await using (command)
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var dataTable = new DataTable();
            var ordinals = new List<int>();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                if (dataTable.Columns.Contains(name))
                {
                    continue;
                }

                var declared = tables.SelectMany(t => t.Columns).FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Type;
                dataTable.Columns.Add(name, declared == typeof(long) || declared == typeof(int) || declared == typeof(double) || declared == typeof(byte[])
                    ? declared
                    : declared is null ? reader.GetFieldType(i) : typeof(string));
                ordinals.Add(i);
            }

            while (await reader.ReadAsync(cancellationToken))
            {
                var row = dataTable.NewRow();
                for (var i = 0; i < ordinals.Count; i++)
                {
                    var value = reader.GetValue(ordinals[i]);
                    var type = dataTable.Columns[i].DataType;
                    row[i] = value is DBNull || type == typeof(byte[]) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }

                dataTable.Rows.Add(row);
            }

            var dataSet = new DataSet();
            dataSet.Tables.Add(dataTable);
            return dataSet;
        }
    }

    // A connection of its own, or the one of the transaction the caller runs in; disposing it leaves the transaction's open.
    private async Task<(IAsyncDisposable Connection, SqliteCommand Command)> OpenAsync(string sql, IEnumerable<object?> args,
        CancellationToken cancellationToken)
    {
        SqliteCommand command;
        IAsyncDisposable owned;
        if (Using.Current is { } transaction)
        {
            var (connection, sqliteTransaction) = await transaction.EnlistAsync(_connectionString, cancellationToken);
            command = connection.CreateCommand();
            command.Transaction = sqliteTransaction;
            owned = new Borrowed();
        }
        else
        {
            var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken);
            command = connection.CreateCommand();
            owned = connection;
        }

        command.CommandText = sql;
        var i = 0;
        foreach (var arg in args)
        {
            command.Parameters.AddWithValue($"@p{i++}", arg ?? DBNull.Value);
        }

        return (owned, command);
    }

    private sealed class Borrowed : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
