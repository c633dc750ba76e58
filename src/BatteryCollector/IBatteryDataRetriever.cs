using System.Collections.Generic;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Provides Battery Inventory Management
    /// </summary>
    public interface IBatteryDataRetriever
    {
        /// <summary>
        /// Gets BatteryStaticDataEx.
        /// </summary>
        /// <returns>BatteryStaticDataEx list, or null if failed</returns>
        public List<BatteryStaticDataEx> GetBatteryStaticInformation();

        /// <summary>
        /// Gets the most recent battery dynamic data.
        /// </summary>
        /// <returns>BatteryDynamicDataEx list containing dynamic battery information, or null if failed</returns>
        public List<BatteryDynamicDataEx> GetBatteryDynamicInformation();

        /// <summary>
        /// Gets the most recent battery analytics data.
        /// </summary>
        /// <returns>BatteryAnalyticsDataEx list containing analytics information, or null if not available</returns>
        public List<BatteryAnalyticsDataEx> GetBatteryAnalytics();
    }
}
