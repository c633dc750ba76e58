/*
 * Collects three kinds of per-battery records (static details, live readings and analytics
 * payloads) from the batteries that the platform services enumerate. Each public method calls
 * EnumerateBatteries anew and builds one record per battery through a helper. It leaves out
 * batteries whose collection fails, and returns null when the enumeration is null or throws.
 * Single readings go through TryGet, which logs a failure and leaves that field unset. Several
 * static fields go through Invoke, which prefers the SMBIOS instance of the platform services and
 * falls back to the battery's own getter. Records of every kind carry an ItemId built the same
 * way, so one battery's static, dynamic and analytics records share a key.
 */
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Datatypes;
using static Torritix.TechHub.Datatypes.BatteryDynamicData.Types;
using static Torritix.TechHub.Datatypes.BatteryStaticData.Types;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using BatteryLocation = Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces.BatteryLocation;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// This class provides Battery Inventory Management
    /// This  one uses CPS(CommonPlatformServices)
    /// </summary>
    public class BatteryDataRetriever : IBatteryDataRetriever
    {
        /// <summary>
        /// Failed readings are logged at Error, with the exception text at Debug; failures inside
        /// Invoke are logged only at Debug.
        /// </summary>
        private readonly IDtpLog _log;
        /// <summary>
        /// Supplies the battery list on each public call and the optional SMBIOS instance that
        /// Invoke tries first.
        /// </summary>
        private readonly ICommonPlatformServices _cps;

        /// <summary>
        /// Translates the platform location enum into the location enum of the static record. A
        /// location missing from this table, such as Unknown, is stored as Unknown, while its name
        /// is still kept in LocationInText.
        /// </summary>
        private readonly IReadOnlyDictionary<BatteryLocation, Datatypes.BatteryStaticData.Types.BatteryLocation> _batteryGetLocation = new Dictionary<BatteryLocation, Datatypes.BatteryStaticData.Types.BatteryLocation>()
        {
            { BatteryLocation.Main, Datatypes.BatteryStaticData.Types.BatteryLocation.Main },
            { BatteryLocation.Second, Datatypes.BatteryStaticData.Types.BatteryLocation.Second },
            { BatteryLocation.Third, Datatypes.BatteryStaticData.Types.BatteryLocation.Third },
            { BatteryLocation.Fourth, Datatypes.BatteryStaticData.Types.BatteryLocation.Fourth },
            { BatteryLocation.Location1, Datatypes.BatteryStaticData.Types.BatteryLocation.Location1 },
            { BatteryLocation.Location2, Datatypes.BatteryStaticData.Types.BatteryLocation.Location2 },
            { BatteryLocation.Location3, Datatypes.BatteryStaticData.Types.BatteryLocation.Location3 },
            { BatteryLocation.Location4, Datatypes.BatteryStaticData.Types.BatteryLocation.Location4 }
        };

        /// <summary>
        /// Lookup uses the default case-sensitive comparer, so only these exact texts match; for
        /// example "ok" or any unlisted text gives Unspecified.
        /// </summary>
        private readonly IReadOnlyDictionary<string, BatteryStatus> _batteryStatus = new Dictionary<string, BatteryStatus>()
        {
            { "OK",              BatteryStatus.Ok },
            { "Error",           BatteryStatus.Error },
            { "Degraded",        BatteryStatus.Degraded },
            { "Unknown",         BatteryStatus.Unknown },
            { "Predict Failure", BatteryStatus.PredictFailure },
            { "Starting",        BatteryStatus.Starting },
            { "Stopping",        BatteryStatus.Stopping },
            { "Service",         BatteryStatus.Service },
            { "Stressed",        BatteryStatus.Stressed },
            { "NonRecover",      BatteryStatus.NonRecover },
            { "No Contact",      BatteryStatus.NoContact },
            { "Lost Comm",       BatteryStatus.LostComm }
        };

        /// <summary>
        /// Both dependencies are stored as given and are used by every collection method.
        /// </summary>
        public BatteryDataRetriever(IDtpLog log, ICommonPlatformServices cps)
        {
            _cps         = cps;
            _log         = log;
        }

        /// <summary>
        /// Creates ItemId instance
        /// </summary>
        /// <remarks>
        /// This is the base functionality, "standalone" so anyone can use to create the id
        /// This allows the ap to control what should be used as id
        /// </remarks>
        private ItemId GetBatteryItemId(IBattery b) =>
            new(b.BatteryLocation != BatteryLocation.Unknown ? $"Battery_{b.BatteryLocation}" : $"Battery_{b.BatteryInstanceId}");

        /// <summary>
        /// switch between primary and alternative approach.
        /// </summary>
        /// <typeparam name="T">T can be string, nullable uint/DateTime/Boolean</typeparam>
        private T Invoke<T>(Func<T> primary, Func<T> alternative)
        {
            // The primary result is accepted only when it is non-null and T is string with
            // non-whitespace text, or uint?, bool? or DateTime?. A null (for example when
            // SmBiosInstance is null and the ?. short-circuits), a blank string or any other T
            // falls through to the alternative. For example, a primary "  " for a string field
            // ends up using the alternative.
            try
            {
                T result = primary.Invoke();
                if (result != null)
                {
                    System.Type t = typeof(T);

                    if (t.Equals(typeof(string)) && !string.IsNullOrWhiteSpace(result.ToString()))
                    {
                        return result;
                    }
                    else if (t.Equals(typeof(uint?)))
                    {
                        return result;
                    }
                    else if (t.Equals(typeof(bool?)))
                    {
                        return result;
                    }
                    else if (t.Equals(typeof(DateTime?)))
                    {
                        return result;
                    }
                }
            }
            catch (Exception primaryExp)
            {
                // A primary failure does not stop the alternative from being tried.
                _log.Debug($"Invoke for primary approach failed: {primaryExp.Message}");
            }

            try
            {
                // The alternative's value is returned without the checks applied to the primary,
                // so it may be null or blank.
                return alternative.Invoke();
            }
            catch (Exception altExp)
            {
                _log.Debug($"Invoke for alternative approach failed: {altExp.Message}");
                // When both approaches throw, default(T) is returned, which is null for string and
                // for the nullable types checked above.
                return default;
            }
        }

        /// <summary>
        /// Runs one reading so that a single failing property does not abort the whole record.
        /// Callers assign inside the lambda, so the target field changes only if the getter
        /// returns; on an exception it keeps its earlier value.
        /// </summary>
        private void TryGet(Action getter, string name)
        {
            try
            {
                getter.Invoke();
            }
            catch (Exception exp)
            {
                _log.Error($"failed to retrieve value for '{name}'")
                     .Debug(exp.Message);
            }
        }

        /// <summary>
        /// Helper function to generate the static data for a given battery
        /// </summary>
        /// <param name="battery">The battery to query information on</param>
        /// <returns>BatteryStaticDataEx</returns>
        private BatteryStaticDataEx CreateBatteryStaticDataEx(IBattery battery)
        {
            // Any exception that escapes, including the missing manufacture date below, becomes a
            // null result, and GetBatteryStaticInformation then skips this battery.
            try
            {
                int? serialNumber = null;
                // Read first because the serial number is also the key for every SMBIOS lookup
                // below; it stays null if the call throws.
                TryGet(() => serialNumber = battery.GetSerialNumber(), nameof(IBattery.GetSerialNumber));

                BatteryLocation loc = battery.BatteryLocation;
                BatteryStaticData info = new()
                {
                    LocationInText = loc.ToString(),
                    Location = _batteryGetLocation.TryGetValue(loc, out var location) ? location : Datatypes.BatteryStaticData.Types.BatteryLocation.Unknown
                };

                // Capability and Description are fixed text, the same for every battery.
                info.Capability.Add("Battery");
                info.SerialNumber = serialNumber;
                info.Description = "Battery";

                // Each capacity unit is read separately, so a failure in one unit leaves only that
                // field unset.
                TryGet(() => info.FullChargeCapacityInmAh = battery.GetFullChargeCapacity(CapacityUnits.Mah), $"{nameof(IBattery.GetFullChargeCapacity)} with Mah");
                TryGet(() => info.FullChargeCapacityInmWh = battery.GetFullChargeCapacity(CapacityUnits.Mwh), $"{nameof(IBattery.GetFullChargeCapacity)} with Mwh");
                TryGet(() => info.DesignCapacityInmAh = battery.GetDesignCapacity(CapacityUnits.Mah), $"{nameof(IBattery.GetDesignCapacity)} with Mah");
                TryGet(() => info.DesignCapacityInmWh = battery.GetDesignCapacity(CapacityUnits.Mwh), $"{nameof(IBattery.GetDesignCapacity)} with Mwh");
                TryGet(() => info.DesignVoltageInmV = battery.GetDesignVoltage(), nameof(IBattery.GetDesignVoltage));
                TryGet(() => info.BattmanCapability = battery.GetBattman3Capability(), nameof(IBattery.GetBattman3Capability));
                TryGet(() => info.SpecificationInfo = battery.GetSpecificationInfo(), nameof(IBattery.GetSpecificationInfo));

                TryGet(() => info.Revision = battery.GetRevision(), nameof(IBattery.GetRevision));
                TryGet(() => info.Version = battery.GetVersion(), nameof(IBattery.GetVersion));

                // If the serial number could not be read, 0 is passed to each SMBIOS lookup.
                int sn = serialNumber ?? 0;
                // The SMBIOS date for this serial number is tried first; the battery's own date is
                // used when the SMBIOS instance is null, throws or yields null.
                DateTime? dt = Invoke(() => _cps.SmBiosInstance?.GetBatteryManufactureDate(sn),
                                      () => battery.GetManufactureDate());
                // The manufacture date is mandatory. Without it, the exception is caught at the
                // end of this method and the whole battery is dropped from the static list.
                if (dt == null)
                {
                    throw new InvalidOperationException($"Cannot get battery {sn} ManufactureDate!");
                }

                // The value ends with DateTimeKind.Utc after ToUniversalTime, which
                // Timestamp.FromDateTime requires; it throws for any other kind.
                dt = ((DateTime)dt).ToLocalTime();

                info.ManufactureDate = Timestamp.FromDateTime(((DateTime)dt).ToUniversalTime());

                // The remaining SMBIOS-backed fields follow the same order: the SMBIOS value for
                // sn first, the battery's own getter second.
                info.Manufacturer            = Invoke(() => _cps.SmBiosInstance?.GetBatteryManufacturer(sn),
                                                      () => battery.GetManufacturerName());
                info.Name                    = Invoke(() => _cps.SmBiosInstance?.GetBatteryDeviceName(sn),
                                                      () => battery.GetDeviceName());
                info.Chemistry               = Invoke(() => _cps.SmBiosInstance?.GetBatteryChemistry(sn),
                                                      () => battery.GetDeviceChemistry());
                info.Eppid                   = Invoke(() => _cps.SmBiosInstance?.GetBatteryEppid(sn),
                                                      () => battery.GetEppid());
                info.MaximumErrorPercentageInBatteryData = Invoke(() => _cps.SmBiosInstance?.GetBatteryMaximumErrorPercentInBatteryData(sn),
                                                                  () => battery.GetMaximumErrorPercentageInBatteryData());
                info.DesignCapacityMultiplier = Invoke(() => _cps.SmBiosInstance?.GetBatteryDesignCapacityMultiplier(sn),
                                                       () => battery.GetDesignCapacityMultiplier());
                info.IsPortableBatteryActive  = Invoke(() => _cps.SmBiosInstance?.IsPortableBatteryActive(sn),
                                                      () => battery.IsPortableBatteryActive());

                // ItemId is "Battery_" plus the location name, or plus the instance id when the
                // location is Unknown. For example, Main gives "Battery_Main". CollectionTime is
                // taken in UTC when the record is built.
                return new BatteryStaticDataEx()
                {
                    ItemId         = GetBatteryItemId(battery),
                    CollectionTime = DateTimeOffset.UtcNow,
                    Info           = info
                };
            }
            catch (Exception exp)
            {
                _log.Error(BatteryCollector.ErrorMessage).Debug(exp, $"{nameof(CreateBatteryStaticDataEx)}: An exception occurred while collecting Info");
                return null;
            }
        }

        /// <summary>
        /// Helper function to return the all batteries in static data.
        /// </summary>
        /// <returns>List of BatteryStaticDataEx</returns>
        public List<BatteryStaticDataEx> GetBatteryStaticInformation()
        {
            // Null means the enumeration returned null or something outside the per-battery helper
            // threw; an empty list means no battery produced a record.
            try
            {
                List<BatteryStaticDataEx> batteryStaticData = [];
                var                       batteries         = _cps.EnumerateBatteries();
                if (batteries == null)
                {
                    // not supported
                    return null;
                }

                foreach (var battery in batteries)
                {
                    var b = CreateBatteryStaticDataEx(battery);
                    // A null here means this battery's collection failed, so the returned list can
                    // be shorter than the enumeration.
                    if (b == null)
                    {
                        _log.Error(BatteryCollector.ErrorMessage).Debug($"{nameof(GetBatteryStaticInformation)}: Fail to get battery data, skip to next.");
                        continue;
                    }

                    batteryStaticData.Add(b);
                }

                return batteryStaticData;
            }
            catch (Exception exp)
            {
                _log.Error(BatteryCollector.ErrorMessage).Debug(exp, $"{nameof(GetBatteryStaticInformation)}: An exception occurred.");
                return null;
            }
        }

        /// <summary>
        /// Helper function to generate the dynamic data for a given battery
        /// </summary>
        /// <param name="battery">The battery to query information on</param>
        /// <returns>BatteryDynamicDataEx</returns>
        private BatteryDynamicDataEx CreateBatteryDynamicDataEx(IBattery battery)
        {
            try
            {
                string battStatus = string.Empty;
                // If GetStatus throws, or returns text not in _batteryStatus, Status becomes
                // Unspecified.
                TryGet(() => battStatus = battery.GetStatus(), nameof(IBattery.GetStatus));

                // ChargeStatus is obtained without the battery, so it does not depend on which
                // battery is being read.
                BatteryDynamicData info = new()
                {
                    ChargeStatus = PowerStatusHelper.GetCurrentPowerStatus(),
                    Status = _batteryStatus.TryGetValue(battStatus, out var batteryStatus) ? batteryStatus : BatteryStatus.Unspecified
                };

                // The raw temperature reading is divided by ten before it is stored.
                TryGet(() => info.TemperatureInKelvin = battery.GetTemperature() / 10, nameof(IBattery.GetTemperature));
                TryGet(() => info.ManufacturerAccessCode = battery.GetManufacturerAccess(), nameof(IBattery.GetManufacturerAccess));
                TryGet(() => info.VoltageInmV = battery.GetVoltage(), nameof(IBattery.GetVoltage));
                // Math.Abs drops the sign; for example, -1200 and 1200 are both stored as 1200.
                TryGet(() => info.CurrentInmA = Math.Abs(battery.GetCurrent()), nameof(IBattery.GetCurrent));
                TryGet(() => info.CurrentChargePercentage = battery.GetRelativeStateOfCharge(), nameof(IBattery.GetRelativeStateOfCharge));
                TryGet(() => info.CycleCount = battery.GetCycleCount(), nameof(IBattery.GetCycleCount));
                TryGet(() => info.RemainingCapacityInmAh = battery.GetRemainingCapacity(CapacityUnits.Mah), $"{nameof(IBattery.GetRemainingCapacity)} with Mah");
                TryGet(() => info.RemainingCapacityInmWh = battery.GetRemainingCapacity(CapacityUnits.Mwh), $"{nameof(IBattery.GetRemainingCapacity)} with Mwh");
                // The full charge capacity is read again here, so the dynamic record has its own
                // copy taken alongside the remaining capacity.
                TryGet(() => info.FullChargeCapacityInmAh = battery.GetFullChargeCapacity(CapacityUnits.Mah), $"{nameof(IBattery.GetFullChargeCapacity)} with Mah");
                TryGet(() => info.FullChargeCapacityInmWh = battery.GetFullChargeCapacity(CapacityUnits.Mwh), $"{nameof(IBattery.GetFullChargeCapacity)} with Mwh");

                // Must follow the ManufacturerAccessCode read above. If all bits of 0x0708 are set
                // (for example 0x0718), the mode is Rapid. Otherwise, if bit 0x0008 is set (for
                // example 0x0008), it is Standard. Otherwise (for example 0x0700) it is Adapter. A
                // code that does not match as uint gives Unknown.
                info.ChargingMode = info.ManufacturerAccessCode is uint v
                                ? ((v & 0x0708) == 0x0708 ? BatteryDynamicData.Types.ChargingModes.Rapid
                                : ((v & 0x0008) == 0x0008 ? BatteryDynamicData.Types.ChargingModes.Standard 
                                : BatteryDynamicData.Types.ChargingModes.Adapter))
                               : BatteryDynamicData.Types.ChargingModes.Unknown;

                TryGet(() => info.ChargeRateInmW = battery.GetChargeRateInmW(), nameof(IBattery.GetChargeRateInmW));
                TryGet(() => info.DischargeRateInmW = battery.GetDischargeRateInmW(), nameof(IBattery.GetDischargeRateInmW));


                // Uses the same ItemId as the static record, so both can be joined per battery.
                return new BatteryDynamicDataEx()
                {
                    ItemId = GetBatteryItemId(battery),
                    CollectionTime = DateTimeOffset.UtcNow,
                    Info = info
                };
            }
            catch (Exception exp)
            {
                _log.Error(BatteryCollector.ErrorMessage).Debug(exp, $"{nameof(CreateBatteryDynamicDataEx)}: An exception occurred while collecting Info");
                return null;
            }
        }

        /// <summary>
        /// Helper function to return the all batteries in dynamic data.
        /// </summary>
        /// <returns>List of BatteryDynamicDataEx</returns>
        public List<BatteryDynamicDataEx> GetBatteryDynamicInformation()
        {
            // Same contract as the static list: null for a null or throwing enumeration, and a
            // possibly shorter list when single batteries fail.
            try
            {
                List<BatteryDynamicDataEx> batteryDynamicData = [];
                var                        batteries          = _cps.EnumerateBatteries();
                if (batteries == null)
                {
                    // not supported
                    return null;
                }

                foreach (var battery in batteries)
                {
                    var b = CreateBatteryDynamicDataEx(battery);
                    // A failed battery is logged and left out, and the next one is still
                    // collected.
                    if (b == null)
                    {
                        _log.Error(BatteryCollector.ErrorMessage).Debug($"{nameof(GetBatteryDynamicInformation)}: Fail to get battery data at location, skip to next.");
                        continue;
                    }

                    batteryDynamicData.Add(b);
                }

                return batteryDynamicData;
            }
            catch (Exception exp)
            {
                _log.Error(BatteryCollector.ErrorMessage).Debug(exp, $"{nameof(GetBatteryDynamicInformation)}: An exception occurred.");
                return null;
            }
        }

        /// <summary>
        /// Extracts the payload from a raw analytics buffer. Bytes 1 and 2 hold the payload length,
        /// low byte first. The payload sits in 32-byte chunks, each carrying up to 29 payload bytes
        /// at offsets 3 to 31 of its chunk. Returns null for a null buffer, a buffer under 32
        /// bytes, or a buffer shorter than the chunk count implies.
        /// </summary>
        public byte[] GetBatteryAnalyticsFromRawData(byte[] inRawData)
        {
            // check if hex data length is smaller than 32.
            if (inRawData == null || inRawData.Length < 32)
            {
                _log.Error(BatteryCollector.ErrorMessage).Debug($"{nameof(GetBatteryAnalyticsFromRawData)}: The battery analytics data is too small or empty.");
                return null;
            }

            // check data size 

            int value = (inRawData[2] << 8) | inRawData[1];
            // Example: a length of 60 needs ceil(60/29) = 3 chunks, so 96 bytes; a 64-byte buffer
            // is rejected. A length of 0 needs 0 chunks, passes the check and yields an empty
            // array.
            double chunkCount = Math.Ceiling(value / 29f);
            double smbiosAnalyticsDataSize = chunkCount * 32;

            if (smbiosAnalyticsDataSize > inRawData.Length)
            {
                _log.Error(BatteryCollector.ErrorMessage).Debug($"{nameof(GetBatteryAnalyticsFromRawData)}: The size of battery analytics data({inRawData.Length}) is less than expected({smbiosAnalyticsDataSize}).");
                return null;
            }

            List<byte> chunkData = [];
            int index = 3;
            // The size check above keeps every slice in range, because chunk k ends at most at
            // byte 32k. With a length of 60, the loop copies 29 bytes from index 3, 29 from 35 and
            // 2 from 67, while value goes 60, 31, 2, -27, giving 60 bytes in total.
            while (value > 0)
            {
                chunkData.AddRange(new Span<byte>(inRawData, index, Math.Min(29, value)).ToArray());
                value -= 29;
                index += 32;
            }

            return chunkData.ToArray();
        }

        /// <summary>
        /// Helper function to return the analytics information of all batteries.
        /// </summary>
        /// <returns>BatteryAnalyticsDataEx list</returns>
        public List<BatteryAnalyticsDataEx> GetBatteryAnalytics()
        {
            // Only a failure of the enumeration itself reaches the outer catch; per-battery errors
            // are handled inside the loop.
            try
            {
                List<BatteryAnalyticsDataEx> batteryAnalyticsData = [];
                var                          batteries            = _cps.EnumerateBatteries();
                if (batteries == null)
                {
                    // not supported
                    return null;
                }

                foreach (var battery in batteries)
                {
                    // Unlike the static and dynamic paths, a throwing battery is caught here
                    // directly, logged and skipped, and the loop moves on.
                    try
                    {
                        byte[] inRawData = battery.GetBatteryRawAnalytics();
                        byte[] chunkData = GetBatteryAnalyticsFromRawData(inRawData);
                        
                        // Analytics holds the extracted payload and RawAnalytics holds the whole
                        // buffer as read. Each is copied into a ByteString only when its array has
                        // data, so a buffer rejected by the extractor still supplies RawAnalytics.
                        BatteryAnalyticsDataEx batteryAnalyticsDataEx = new()
                        {
                            ItemId = GetBatteryItemId(battery),
                            CollectionTime = DateTimeOffset.UtcNow,
                            Info = new BatteryAnalyticsData()
                            {
                                Analytics    = (chunkData != null && chunkData.Length != 0) ? ByteString.CopyFrom(chunkData)  : null,
                                RawAnalytics = (inRawData != null && inRawData.Length != 0) ? ByteString.CopyFrom(inRawData) : null
                            }
                        };

                        batteryAnalyticsData.Add(batteryAnalyticsDataEx);
                    }
                    catch (Exception exp)
                    {
                        _log.Error(BatteryCollector.ErrorMessage).Debug(exp, $"{nameof(GetBatteryAnalytics)}: An exception occurred while collecting Info");
                    }
                }

                // May be empty when there are no batteries or every battery failed; null only when
                // the enumeration returned null or threw.
                return batteryAnalyticsData;
            }
            catch (Exception exp)
            {
                _log.Error(BatteryCollector.ErrorMessage).Debug(exp, $"{nameof(GetBatteryAnalytics)}: An exception occurred.");
                return null;
            }
        }
    }
}
