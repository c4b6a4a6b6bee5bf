// Stand-in for the Torritix TechHub SDK identifiers, not the real SDK.
using Newtonsoft.Json;

namespace Torritix.TechHub.Sdk.Common.Identifiers;

/// <summary>An identifier that wraps a Guid; stored and serialized as its text.</summary>
[JsonConverter(typeof(GuidIdentifierJsonConverter))]
public abstract record GuidIdentifier(Guid Guid)
{
    /// <inheritdoc />
    public sealed override string ToString() => Guid.ToString();
}

/// <summary>Writes an identifier as its text and reads it back.</summary>
public sealed class GuidIdentifierJsonConverter : JsonConverter
{
    /// <inheritdoc />
    public override bool CanConvert(Type objectType) => typeof(GuidIdentifier).IsAssignableFrom(objectType);

    /// <inheritdoc />
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());

    /// <inheritdoc />
    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) =>
        reader.Value is string text ? Activator.CreateInstance(objectType, Guid.Parse(text)) : null;
}

/// <summary>Identifies a client application.</summary>
public sealed record ClientAppId(Guid Guid) : GuidIdentifier(Guid)
{
    /// <summary>Parses a client application id.</summary>
    public ClientAppId(string id) : this(Guid.Parse(id)) { }

    /// <summary>Wraps a Guid.</summary>
    public static implicit operator ClientAppId(Guid guid) => new(guid);

    /// <summary>Unwraps the Guid.</summary>
    public static explicit operator Guid(ClientAppId id) => id.Guid;
}

/// <summary>Identifies a datatype.</summary>
public sealed record DatatypeId(Guid Guid) : GuidIdentifier(Guid)
{
    /// <summary>Parses a datatype id.</summary>
    public DatatypeId(string id) : this(Guid.Parse(id)) { }
}

/// <summary>Identifies an alert.</summary>
public sealed record AlertId(Guid Guid) : GuidIdentifier(Guid)
{
    /// <summary>Parses an alert id.</summary>
    public AlertId(string id) : this(Guid.Parse(id)) { }
}

/// <summary>Identifies an analysis.</summary>
public sealed record AnalysisId(Guid Guid) : GuidIdentifier(Guid)
{
    /// <summary>Parses an analysis id.</summary>
    public AnalysisId(string id) : this(Guid.Parse(id)) { }
}

/// <summary>Identifies a configuration profile.</summary>
public sealed record ProfileId(Guid Guid) : GuidIdentifier(Guid)
{
    /// <summary>Parses a profile id.</summary>
    public ProfileId(string id) : this(Guid.Parse(id)) { }
}

/// <summary>Identifies a custom alert request.</summary>
public sealed record CustomAlertRequestId(Guid Guid) : GuidIdentifier(Guid)
{
    /// <summary>Parses a request id.</summary>
    public CustomAlertRequestId(string id) : this(Guid.Parse(id)) { }
}

/// <summary>Identifies an alert found by a log search.</summary>
public sealed record LogSearchAlertId(Guid Guid) : GuidIdentifier(Guid)
{
    /// <summary>Parses a log search alert id.</summary>
    public LogSearchAlertId(string id) : this(Guid.Parse(id)) { }
}

/// <summary>Identifies an item (a URI-like text, such as "cpu?Guid=..."); empty for all items.</summary>
public sealed record ItemId(string Value)
{
    /// <summary>All items.</summary>
    public static ItemId All { get; } = new(string.Empty);

    /// <summary>True for all items.</summary>
    public bool IsAll => Value.Length == 0;

    /// <summary>True for one item.</summary>
    public bool IsSpecific => !IsAll;

    /// <inheritdoc />
    public override string ToString() => Value;
}
