// Stand-in for the Common Platform Services plug-in (CPS), with the battery devices and the SMBIOS table behind it.
// Battery and SmBiosTable are plain stand-ins for the devices: they answer their calls from the values in their properties.
namespace Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces
{
    /// <summary>Where a battery sits</summary>
    public enum BatteryLocation
    {
        Unknown,
        Main,
        Second,
        Third,
        Fourth,
        Location1,
        Location2,
        Location3,
        Location4
    }

    /// <summary>The units of a capacity</summary>
    public enum CapacityUnits
    {
        Mah,
        Mwh
    }

    /// <summary>The Common Platform Services plug-in</summary>
    public interface ICommonPlatformServices
    {
        /// <summary>Gets the SMBIOS table, or null where there is none</summary>
        ISmBios? SmBiosInstance { get; }

        /// <summary>Enumerates the batteries</summary>
        /// <returns>The batteries, or null where batteries are not supported</returns>
        IEnumerable<IBattery>? EnumerateBatteries();
    }

    /// <summary>The battery entries of the SMBIOS table, found by the battery's serial number</summary>
    public interface ISmBios
    {
        DateTime? GetBatteryManufactureDate(int serialNumber);

        string? GetBatteryManufacturer(int serialNumber);

        string? GetBatteryDeviceName(int serialNumber);

        string? GetBatteryChemistry(int serialNumber);

        string? GetBatteryEppid(int serialNumber);

        uint? GetBatteryMaximumErrorPercentInBatteryData(int serialNumber);

        uint? GetBatteryDesignCapacityMultiplier(int serialNumber);

        bool? IsPortableBatteryActive(int serialNumber);
    }

    /// <summary>A battery device</summary>
    public interface IBattery
    {
        BatteryLocation BatteryLocation { get; }

        string BatteryInstanceId { get; }

        int? GetSerialNumber();

        uint GetFullChargeCapacity(CapacityUnits units);

        uint GetDesignCapacity(CapacityUnits units);

        uint GetRemainingCapacity(CapacityUnits units);

        uint GetDesignVoltage();

        uint GetBattman3Capability();

        uint GetSpecificationInfo();

        uint GetRevision();

        uint GetVersion();

        DateTime? GetManufactureDate();

        string? GetManufacturerName();

        string? GetDeviceName();

        string? GetDeviceChemistry();

        string? GetEppid();

        uint? GetMaximumErrorPercentageInBatteryData();

        uint? GetDesignCapacityMultiplier();

        bool? IsPortableBatteryActive();

        string GetStatus();

        /// <summary>Gets the temperature in tenths of a kelvin</summary>
        uint GetTemperature();

        uint? GetManufacturerAccess();

        uint GetVoltage();

        /// <summary>Gets the current in mA, negative while discharging</summary>
        int GetCurrent();

        uint GetRelativeStateOfCharge();

        uint GetCycleCount();

        uint GetChargeRateInmW();

        uint GetDischargeRateInmW();

        byte[]? GetBatteryRawAnalytics();
    }

    /// <summary>Stand-in CPS: its batteries and SMBIOS table are data</summary>
    public class CommonPlatformServicesPlugin : ICommonPlatformServices
    {
        /// <summary>Gets or sets the batteries, null where batteries are not supported</summary>
        public List<Battery>? Batteries { get; set; } = [];

        /// <summary>Gets or sets the SMBIOS table, null where there is none</summary>
        public SmBiosTable? SmBios { get; set; }

        /// <inheritdoc />
        public ISmBios? SmBiosInstance => SmBios;

        /// <inheritdoc />
        public IEnumerable<IBattery>? EnumerateBatteries() => Batteries;
    }

    /// <summary>Stand-in SMBIOS table: battery entries by serial number, null where it has nothing</summary>
    public class SmBiosTable : ISmBios
    {
        /// <summary>Gets or sets the battery entries by serial number</summary>
        public Dictionary<int, SmBiosBattery> Batteries { get; set; } = [];

        public DateTime? GetBatteryManufactureDate(int serialNumber) => Batteries.GetValueOrDefault(serialNumber)?.ManufactureDate;

        public string? GetBatteryManufacturer(int serialNumber) => Batteries.GetValueOrDefault(serialNumber)?.Manufacturer;

        public string? GetBatteryDeviceName(int serialNumber) => Batteries.GetValueOrDefault(serialNumber)?.DeviceName;

        public string? GetBatteryChemistry(int serialNumber) => Batteries.GetValueOrDefault(serialNumber)?.Chemistry;

        public string? GetBatteryEppid(int serialNumber) => Batteries.GetValueOrDefault(serialNumber)?.Eppid;

        public uint? GetBatteryMaximumErrorPercentInBatteryData(int serialNumber) => Batteries.GetValueOrDefault(serialNumber)?.MaximumErrorPercentInBatteryData;

        public uint? GetBatteryDesignCapacityMultiplier(int serialNumber) => Batteries.GetValueOrDefault(serialNumber)?.DesignCapacityMultiplier;

        public bool? IsPortableBatteryActive(int serialNumber) => Batteries.GetValueOrDefault(serialNumber)?.IsPortableBatteryActive;
    }

    /// <summary>A battery entry of the SMBIOS table</summary>
    public class SmBiosBattery
    {
        public DateTime? ManufactureDate { get; set; }

        public string? Manufacturer { get; set; }

        public string? DeviceName { get; set; }

        public string? Chemistry { get; set; }

        public string? Eppid { get; set; }

        public uint? MaximumErrorPercentInBatteryData { get; set; }

        public uint? DesignCapacityMultiplier { get; set; }

        public bool? IsPortableBatteryActive { get; set; }
    }

    /// <summary>Stand-in battery device: answers its calls from its values</summary>
    public class Battery : IBattery
    {
        public BatteryLocation BatteryLocation { get; set; }

        public string BatteryInstanceId { get; set; } = string.Empty;

        public int? SerialNumber { get; set; }

        public uint FullChargeCapacityInmAh { get; set; }

        public uint FullChargeCapacityInmWh { get; set; }

        public uint DesignCapacityInmAh { get; set; }

        public uint DesignCapacityInmWh { get; set; }

        public uint RemainingCapacityInmAh { get; set; }

        public uint RemainingCapacityInmWh { get; set; }

        public uint DesignVoltage { get; set; }

        public uint Battman3Capability { get; set; }

        public uint SpecificationInfo { get; set; }

        public uint Revision { get; set; }

        public uint Version { get; set; }

        public DateTime? ManufactureDate { get; set; }

        public string? ManufacturerName { get; set; }

        public string? DeviceName { get; set; }

        public string? DeviceChemistry { get; set; }

        public string? Eppid { get; set; }

        public uint? MaximumErrorPercentageInBatteryData { get; set; }

        public uint? DesignCapacityMultiplier { get; set; }

        public bool? PortableBatteryActive { get; set; }

        public string Status { get; set; } = string.Empty;

        public uint Temperature { get; set; }

        public uint? ManufacturerAccess { get; set; }

        public uint Voltage { get; set; }

        public int Current { get; set; }

        public uint RelativeStateOfCharge { get; set; }

        public uint CycleCount { get; set; }

        public uint ChargeRateInmW { get; set; }

        public uint DischargeRateInmW { get; set; }

        public byte[]? RawAnalytics { get; set; }

        public int? GetSerialNumber() => SerialNumber;

        public uint GetFullChargeCapacity(CapacityUnits units) => units == CapacityUnits.Mah ? FullChargeCapacityInmAh : FullChargeCapacityInmWh;

        public uint GetDesignCapacity(CapacityUnits units) => units == CapacityUnits.Mah ? DesignCapacityInmAh : DesignCapacityInmWh;

        public uint GetRemainingCapacity(CapacityUnits units) => units == CapacityUnits.Mah ? RemainingCapacityInmAh : RemainingCapacityInmWh;

        public uint GetDesignVoltage() => DesignVoltage;

        public uint GetBattman3Capability() => Battman3Capability;

        public uint GetSpecificationInfo() => SpecificationInfo;

        public uint GetRevision() => Revision;

        public uint GetVersion() => Version;

        public DateTime? GetManufactureDate() => ManufactureDate;

        public string? GetManufacturerName() => ManufacturerName;

        public string? GetDeviceName() => DeviceName;

        public string? GetDeviceChemistry() => DeviceChemistry;

        public string? GetEppid() => Eppid;

        public uint? GetMaximumErrorPercentageInBatteryData() => MaximumErrorPercentageInBatteryData;

        public uint? GetDesignCapacityMultiplier() => DesignCapacityMultiplier;

        public bool? IsPortableBatteryActive() => PortableBatteryActive;

        public string GetStatus() => Status;

        public uint GetTemperature() => Temperature;

        public uint? GetManufacturerAccess() => ManufacturerAccess;

        public uint GetVoltage() => Voltage;

        public int GetCurrent() => Current;

        public uint GetRelativeStateOfCharge() => RelativeStateOfCharge;

        public uint GetCycleCount() => CycleCount;

        public uint GetChargeRateInmW() => ChargeRateInmW;

        public uint GetDischargeRateInmW() => DischargeRateInmW;

        public byte[]? GetBatteryRawAnalytics() => RawAnalytics;
    }
}
