// Stand-in for the Torritix TechHub SDK exceptions, not the real SDK.
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.Client.Framework.Common.Exceptions
{
    /// <summary>A failure inside a plug-in.</summary>
    public class DtpException(Exception inner) : Exception(inner.Message, inner);
}

namespace Torritix.TechHub.Common.Exceptions
{
    /// <summary>A call made before the plug-in was ready.</summary>
    public sealed class PluginNotReadyException(string message) : InvalidOperationException(message);
}

namespace Torritix.TechHub.Sdk.Common.Exceptions
{
    /// <summary>A client application that has no data.</summary>
    public sealed class ClientAppIdNotFoundException(ClientAppId clientAppId) : KeyNotFoundException($"Client application {clientAppId} not found");
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    /// <summary>A failure of the data store.</summary>
    public sealed class DataStoreException(string message) : Exception(message);
}

namespace Torritix.TechHub.Sdk.Exceptions.DataManager
{
    /// <summary>A delete that found nothing to delete.</summary>
    public sealed class NoRecordsDeletedException(string message) : Exception(message);
}

namespace Torritix.TechHub.DataManager.Interfaces.Exceptions
{
    /// <summary>A datatype the data manager does not know.</summary>
    public sealed class DatatypeNotFoundException(DatatypeId datatypeId) : KeyNotFoundException($"Datatype {datatypeId} not found");
}
