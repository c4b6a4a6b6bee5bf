// Stand-in for the Torritix TechHub SDK datatype metadata, not the real SDK.
using System.Security.Cryptography;
using System.Text;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Metadata.Interfaces
{
    /// <summary>Describes a datatype.</summary>
    public interface IDatatypeMetadata
    {
        /// <summary>The datatype's id.</summary>
        DatatypeId? DatatypeId { get; }

        /// <summary>The type of the datatype's content.</summary>
        Type Content { get; }
    }
}

namespace Torritix.TechHub.Metadata
{
    /// <summary>Describes a datatype.</summary>
    public sealed class DatatypeMetadata : IDatatypeMetadata
    {
        /// <inheritdoc />
        public DatatypeId? DatatypeId { get; init; }

        /// <inheritdoc />
        public Type Content { get; init; } = typeof(object);
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    /// <summary>Provides metadata.</summary>
    public interface IMetadataProvider<out T>
    {
        /// <summary>The metadata.</summary>
        T Metadata { get; }
    }
}

namespace Torritix.TechHub.Sdk.Metadata.Datatypes
{
    /// <summary>A datatype whose id is derived from its name.</summary>
    public abstract class DatatypeDefinition : IMetadataProvider<IDatatypeMetadata>
    {
        /// <inheritdoc />
        public IDatatypeMetadata Metadata => new DatatypeMetadata
        {
            DatatypeId = new DatatypeId(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(GetType().FullName!))))
        };
    }
}
