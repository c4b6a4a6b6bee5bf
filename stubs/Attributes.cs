// Stand-in for the Torritix TechHub SDK plug-in attributes, not the real SDK: they only describe the plug-in to the host.
namespace Torritix.TechHub.Common.Attributes
{
    /// <summary>Names a plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DtpPluginAttribute(string id, string name, string description) : Attribute
    {
        /// <summary>The plug-in's id.</summary>
        public string Id { get; } = id;

        /// <summary>The plug-in's name.</summary>
        public string Name { get; } = name;

        /// <summary>What it does.</summary>
        public string Description { get; } = description;
    }

    /// <summary>Marks a plug-in that publishes data.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DtpPublisherAttribute : Attribute;

    /// <summary>Names a plug-in this one needs.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        /// <summary>The needed plug-in's id.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>Its version.</summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>Whether it may be resolved while running.</summary>
        public bool AllowDynamicResolving { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>Names an interface the plug-in publishes.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PublishedInterfaceAttribute(Type type) : Attribute
    {
        /// <summary>The interface.</summary>
        public Type Type { get; } = type;
    }
}
