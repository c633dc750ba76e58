// Stand-in for the TechHub common library: system globals, the collector plug-in base class through which the
// agent's calls arrive, and the power status helper, which reads this machine's own battery from Linux's /sys/class/power_supply.
using System.Reflection;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using static Torritix.TechHub.Datatypes.BatteryDynamicData.Types;

namespace Torritix.TechHub.Common
{
    /// <summary>The system globals that the agent hands to its plug-ins</summary>
    public enum GlobalProperty
    {
        /// <summary>The system's form factor</summary>
        FormFactor
    }

    /// <summary>The system's form factor</summary>
    public enum FormFactor
    {
        Desktop,
        Monitor,
        Laptop,
        Notebook,
        Tablet,
        Convertible,
        Detachable
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    /// <summary>Marks the property that receives a system global</summary>
    /// <param name="property">The system global</param>
    [AttributeUsage(AttributeTargets.Property)]
    public class SystemGlobalAttribute(GlobalProperty property) : Attribute
    {
        /// <summary>Gets the system global</summary>
        public GlobalProperty Property { get; } = property;
    }

    /// <summary>Marks a method that collects a datatype</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CollectionMethodAttribute : Attribute;
}

namespace Torritix.TechHub.Common.Exceptions
{
    /// <summary>Thrown when a datatype is not applicable on this system</summary>
    public class DatatypeNotApplicableException(string message) : Exception(message);
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>An item of a collected datatype</summary>
    /// <typeparam name="T">The datatype</typeparam>
    public record CollectionDatatypeItem<T>(T Data, ItemId ItemId, DateTimeOffset CollectionTime);

    /// <summary>Base class of the collector plug-ins: the agent's calls arrive here</summary>
    public abstract class BaseCollectorPlugin
    {
        /// <summary>Justification for the collection methods' suppressed documentation rule</summary>
        public const string JustSummaryMessage = "The summary documents the method.";

        /// <summary>The plug-in's log</summary>
        protected readonly IDtpLog _log;

        /// <summary>Initializes a new instance of the <see cref="BaseCollectorPlugin" /> class</summary>
        /// <param name="logId">The log's id</param>
        protected BaseCollectorPlugin(string logId) => _log = new DtpLog(logId);

        /// <summary>Puts the agent's value of a system global into the property marked for it</summary>
        /// <param name="property">The system global</param>
        /// <param name="value">Its value</param>
        public void SetSystemGlobal(GlobalProperty property, object value) =>
            GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                     .Where(p => p.GetCustomAttribute<SystemGlobalAttribute>()?.Property == property)
                     .ToList().ForEach(p => p.SetValue(this, value));

        /// <summary>Collects a datatype through the plug-in's collection method for it</summary>
        /// <typeparam name="T">The datatype</typeparam>
        /// <param name="itemId">The item to collect, or all items</param>
        /// <param name="cancellationToken">resource token</param>
        /// <returns>The collected items</returns>
        public List<CollectionDatatypeItem<T>> Collect<T>(ItemId itemId, CancellationToken cancellationToken) =>
            (List<CollectionDatatypeItem<T>>)GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.IsDefined(typeof(CollectionMethodAttribute)) && m.ReturnType == typeof(List<CollectionDatatypeItem<T>>))
                .Invoke(this, BindingFlags.DoNotWrapExceptions, null, [itemId, cancellationToken], null)!;

        /// <summary>Throws the agent's exception for a datatype that is not applicable</summary>
        /// <param name="on">What it is not applicable on</param>
        protected void ThrowDatatypeNotApplicableOn(string on) =>
            throw new DatatypeNotApplicableException($"{GetType().Name}: datatype not applicable on {on}");
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>Reads the system's power status</summary>
    public static class PowerStatusHelper
    {
        /// <summary>Gets the charge status of this machine's battery, Unknown where it has none</summary>
        /// <returns>The charge status</returns>
        public static PowerStatus GetCurrentPowerStatus()
        {
            const string root = "/sys/class/power_supply";
            string? battery = Directory.Exists(root) ? Directory.GetDirectories(root).FirstOrDefault(d => Read(d, "type") == "Battery") : null;
            return battery is not null && Enum.TryParse(Read(battery, "status").Replace(" ", ""), true, out PowerStatus status) ? status : PowerStatus.Unknown;
        }

        private static string Read(string folder, string file) =>
            File.Exists(Path.Combine(folder, file)) ? File.ReadAllText(Path.Combine(folder, file)).Trim() : string.Empty;
    }
}
