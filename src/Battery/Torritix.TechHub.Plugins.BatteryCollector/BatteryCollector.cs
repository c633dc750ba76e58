/*
 * Exposes a machine's battery static, dynamic and analytics records through three collection
 * methods of a collector plugin. The constructor only sets up a deferred factory for the battery
 * data retriever. That factory runs on first use, takes the first ICommonPlatformServices plugin
 * found among installed plugins, and throws if there is none. Each collection method first checks
 * the form factor, then reads records from the one shared retriever. It returns every record when
 * the item id means all, otherwise only those whose id matches, and throws when nothing matches.
 */
using System.Diagnostics.CodeAnalysis;
using Torritix.Client.Framework.Bootstrapper.Metadata;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.Common.Exceptions;
using Torritix.Client.Framework.Plugin;
using Torritix.Client.Framework.Plugin.Metadata;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// The BatteryCollector plugin collects battery related information
    /// </summary>
    [DtpPlugin(Id, Name, Description)]
    [PluginRequires(Id = "{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}", Version = "1.0.0.0")]
    public class BatteryCollector : BaseCollectorPlugin
    {
        /// <summary>
        /// Unique Id for BatteryCollector plugin
        /// </summary>
        private const string Id = "{27b7649d-9c7b-4a7c-b818-5a8dd81c0296}";

        /// <summary>
        /// Friendly name for Battery Collector Plugin
        /// </summary>
        private const string Name = "Battery Collector Plugin";

        /// <summary>
        /// Initializes a new instance of the <see cref="BatteryCollector" /> class
        /// </summary>
        /// <param name="agent">agent</param>
        public BatteryCollector(IAgent agent) : base(LogId)
        {
            // Creating the retriever here would look up plugins during construction; the Lazy
            // defers that lookup and the retriever build to the first Value access from a
            // collection method.
            _batteryRetriever = new(() =>
            {
                // A null result from the plugin manager or an empty array both leave the instance
                // null below; when several plugins match, only the first one is used.
                ICommonPlatformServices[]? commonPlatformServicesCollection = agent.PluginManager.FindPluginsByType<ICommonPlatformServices>(PluginResolution.AllInstalled)?.ToArray();
                ICommonPlatformServices? commonPlatformServicesInstance = commonPlatformServicesCollection?.FirstOrDefault();
                // A throw expression inside the factory, so the missing dependency surfaces as
                // UnavailablePluginDependencyException at the first Value access.
                return commonPlatformServicesInstance is null
                    ? throw new UnavailablePluginDependencyException("The CPS cannot be resolved.")
                    : new BatteryDataRetriever(_log, commonPlatformServicesInstance);
            });
        }

        /// <summary>
        /// Logger Id Class
        /// </summary>
        private const string LogId = "BattColl";

        /// <summary>
        /// Shared by all three collection methods, so the plugin lookup runs at most once on
        /// success. With the default Lazy mode, an exception thrown by the factory is cached, so
        /// every later Value access rethrows it without retrying the lookup.
        /// </summary>
        private readonly Lazy<IBatteryDataRetriever> _batteryRetriever;

        /// <summary>
        /// Description for battery collector plugin
        /// </summary>
        private const string Description = "Collect battery data";

        /// <summary>
        /// Compared against Desktop and Monitor at the start of each collection.
        /// </summary>
        [SystemGlobal(GlobalProperty.FormFactor)]
        private FormFactor FormFactor { get; set; }

        /// <summary>
        /// Desktop and Monitor are the only form factors handed on, by enum name such as "Desktop";
        /// any other value returns without a call.
        /// </summary>
        private void CheckFormFactorApplicability()
        {
            if (FormFactor == FormFactor.Desktop || FormFactor == FormFactor.Monitor)
            {
                ThrowDatatypeNotApplicableOn(FormFactor.ToString());
            }
        }

        /// <summary>
        /// The battery collector plugin collects the battery static information from the system.
        /// </summary>
        /// <param name="itemId">ItemId</param>
        /// <param name="cancellationToken">resource token</param>
        /// <returns>A list of batteries containing the static information</returns>
        [CollectionMethod]
        [SuppressMessage("Style Cop", "SA1600:Elements should be documented", Justification = BaseCollectorPlugin.JustSummaryMessage)]
        private List<CollectionDatatypeItem<BatteryStaticData>> CollectBatteryStaticData(ItemId itemId, CancellationToken cancellationToken)
        {
            // Runs before the retriever is touched, so the form-factor decision comes ahead of any
            // plugin lookup.
            CheckFormFactorApplicability();

            // The first call through any of the three methods triggers the factory and may throw
            // UnavailablePluginDependencyException; the null-conditional makes a null record list
            // possible.
            var listBatteryStaticDataEx = _batteryRetriever.Value?.GetBatteryStaticInformation();

            // A null list from the retriever becomes an empty result rather than an error, even
            // for a specific item id.
            if (listBatteryStaticDataEx is null)
            {
                return new List<CollectionDatatypeItem<BatteryStaticData>>();
            }

            // With IsAll, every record is wrapped unchanged; an empty list is returned as is,
            // without throwing.
            if (itemId.IsAll)
            {
                return listBatteryStaticDataEx.Select(battery => new CollectionDatatypeItem<BatteryStaticData>(battery.Info, battery.ItemId, battery.CollectionTime)).ToList();
            }

            // Keeps only records whose ItemId equals the requested one. For example, with records
            // for ids A and B, requesting B yields one item.
            var batteryCollection = listBatteryStaticDataEx.Where(battery => battery.ItemId == itemId)
                                                        .Select(battery => new CollectionDatatypeItem<BatteryStaticData>(battery.Info, battery.ItemId, battery.CollectionTime)).ToList();

            // Requesting an id that matches no record, such as C with only A and B present, throws
            // instead of returning an empty list; contrast the empty result for a null source
            // above.
            if (!batteryCollection.Any())
            {
                throw new ArgumentOutOfRangeException(nameof(itemId), $"This itemId {itemId} does not exist");
            }

            return batteryCollection;
        }

        /// <summary>
        /// The battery collector plugin collects the battery dynamic information from the system.
        /// </summary>
        /// <param name="itemId">ItemId</param>
        /// <param name="cancellationToken">resource token</param>
        /// <returns>A list of batteries containing the dynamic information</returns>
        [CollectionMethod]
        [SuppressMessage("Style Cop", "SA1600:Elements should be documented", Justification = BaseCollectorPlugin.JustSummaryMessage)]
        private List<CollectionDatatypeItem<BatteryDynamicData>> CollectBatteryDynamicData(ItemId itemId, CancellationToken cancellationToken)
        {
            // Same sequence as the static collection: form-factor check, retriever read, null to
            // empty, all-or-filter, throw on no match.
            CheckFormFactorApplicability();

            var listBatteryDynamicDataEx = _batteryRetriever.Value?.GetBatteryDynamicInformation();

            if (listBatteryDynamicDataEx is null)
            {
                return new List<CollectionDatatypeItem<BatteryDynamicData>>();
            }

            // Returns all dynamic records, or an empty list without error.
            if (itemId.IsAll)
            {
                return listBatteryDynamicDataEx.Select(battery => new CollectionDatatypeItem<BatteryDynamicData>(battery.Info, battery.ItemId, battery.CollectionTime)).ToList();
            }

            var batteryCollection = listBatteryDynamicDataEx.Where(battery => battery.ItemId == itemId)
                                        .Select(battery => new CollectionDatatypeItem<BatteryDynamicData>(battery.Info, battery.ItemId, battery.CollectionTime)).ToList();

            // A specific id with no matching dynamic record throws ArgumentOutOfRangeException.
            if (!batteryCollection.Any())
            {
                throw new ArgumentOutOfRangeException(nameof(itemId), $"This itemId {itemId} does not exist");
            }

            return batteryCollection;
        }

        /// <summary>
        /// The battery collector plugin collects the battery analytics information from the system.
        /// </summary>
        /// <param name="itemId">ItemId</param>
        /// <param name="cancellationToken">resource token</param>
        /// <returns>A list of batteries containing the analytics information</returns>
        [CollectionMethod]
        [SuppressMessage("Style Cop", "SA1600:Elements should be documented", Justification = BaseCollectorPlugin.JustSummaryMessage)]
        private List<CollectionDatatypeItem<BatteryAnalyticsData>> CollectBatteryAnalyticsData(ItemId itemId, CancellationToken cancellationToken)
        {
            // Follows the same steps again, here over analytics records from GetBatteryAnalytics.
            CheckFormFactorApplicability();

            var listBatteryAnalyticsDataEx = _batteryRetriever.Value?.GetBatteryAnalytics();

            if (listBatteryAnalyticsDataEx is null)
            {
                return new List<CollectionDatatypeItem<BatteryAnalyticsData>>();
            }

            if (itemId.IsAll)
            {
                return listBatteryAnalyticsDataEx.Select(analytics => new CollectionDatatypeItem<BatteryAnalyticsData>(analytics.Info, analytics.ItemId, analytics.CollectionTime)).ToList();
            }

            var batteryCollection = listBatteryAnalyticsDataEx.Where(analytics => analytics.ItemId == itemId)
                                        .Select(analytics => new CollectionDatatypeItem<BatteryAnalyticsData>(analytics.Info, analytics.ItemId, analytics.CollectionTime)).ToList();

            // A specific id that matches no analytics record throws, as in the other two methods.
            if (!batteryCollection.Any())
            {
                throw new ArgumentOutOfRangeException(nameof(itemId), $"This itemId {itemId} does not exist");
            }

            return batteryCollection;
        }

        /// <summary>
        /// Fixed failure text at internal scope, so any code in the same assembly can read it.
        /// </summary>
        internal const string ErrorMessage = "Failure during the collection of Battery information.";
    }
}
