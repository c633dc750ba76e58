// Stand-in for the Torritix client framework that hosts TechHub plug-ins: the plug-in attributes, the agent and
// its plug-in manager. Agent is a plain stand-in for the agent program: its plug-in manager holds the plug-ins it was given.
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Bootstrapper.Metadata
{
    /// <summary>Marks a class as a plug-in that the agent loads</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DtpPluginAttribute(string id, string name, string description) : Attribute
    {
        /// <summary>Gets the plug-in's unique id</summary>
        public string Id { get; } = id;

        /// <summary>Gets the plug-in's friendly name</summary>
        public string Name { get; } = name;

        /// <summary>Gets the plug-in's description</summary>
        public string Description { get; } = description;
    }
}

namespace Torritix.Client.Framework.Plugin.Metadata
{
    /// <summary>Names a plug-in that this plug-in needs</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        /// <summary>Gets or sets the required plug-in's id</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>Gets or sets the required plug-in's version</summary>
        public string Version { get; set; } = string.Empty;
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>Which plug-ins a look-up resolves</summary>
    public enum PluginResolution
    {
        /// <summary>Every installed plug-in</summary>
        AllInstalled
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The agent that loads the plug-ins</summary>
    public interface IAgent
    {
        /// <summary>Gets the agent's plug-in manager</summary>
        IPluginManager PluginManager { get; }
    }

    /// <summary>Finds the agent's plug-ins</summary>
    public interface IPluginManager
    {
        /// <summary>Finds the plug-ins of a type</summary>
        /// <typeparam name="T">The plug-in type</typeparam>
        /// <param name="resolution">Which plug-ins to resolve</param>
        /// <returns>The plug-ins of that type</returns>
        IEnumerable<T> FindPluginsByType<T>(PluginResolution resolution);
    }

    /// <summary>Stand-in agent: its plug-in manager holds the plug-ins it was given</summary>
    public class Agent(params object[] plugins) : IAgent, IPluginManager
    {
        /// <inheritdoc />
        public IPluginManager PluginManager => this;

        /// <inheritdoc />
        public IEnumerable<T> FindPluginsByType<T>(PluginResolution resolution) => plugins.OfType<T>();
    }
}

namespace Torritix.Client.Framework.Interfaces.Common.Exceptions
{
    /// <summary>Thrown when a plug-in that another needs is not installed</summary>
    public class UnavailablePluginDependencyException(string message) : Exception(message);
}
