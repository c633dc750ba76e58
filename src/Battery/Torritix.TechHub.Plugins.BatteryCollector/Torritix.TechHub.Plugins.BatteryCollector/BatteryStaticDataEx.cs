using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins
{
    /// <summary>Battery static data extended</summary>
    public class BatteryStaticDataEx
    {
        /// <summary>
        /// Get or sets the generated item Id
        /// </summary>
        public ItemId ItemId { get; init; }

        /// <summary>
        /// Gets or sets the date of the collection
        /// </summary>
        public DateTimeOffset CollectionTime { get; init; }

        /// <summary>
        /// Gets or sets the battery static information
        /// </summary>
        public BatteryStaticData Info { get; init; } = default!;
    }

    /// <summary>Battery dynamic data extended</summary>
    public class BatteryDynamicDataEx
    {
        /// <summary>
        /// Get or sets the generated item Id
        /// </summary>
        public ItemId ItemId { get; init; }

        /// <summary>
        /// Gets or sets the date of the collection
        /// </summary>
        public DateTimeOffset CollectionTime { get; init; }

        /// <summary>
        /// Gets or sets the battery dynamic information
        /// </summary>
        public BatteryDynamicData Info { get; init; } = default!;
    }

    /// <summary>Battery analytics data extended</summary>
    public class BatteryAnalyticsDataEx
    {
        /// <summary>
        /// Get or sets the generated item Id
        /// </summary>
        public ItemId ItemId { get; init; }

        /// <summary>
        /// Gets or sets the date of the collection
        /// </summary>
        public DateTimeOffset CollectionTime { get; init; }

        /// <summary>
        /// Gets or sets the battery analytics information
        /// </summary>
        public BatteryAnalyticsData Info { get; init; } = default!;
    }
}
