using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.Common.Exceptions;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using static Torritix.TechHub.Datatypes.BatteryDynamicData.Types;

namespace Torritix.TechHub.Plugins.Tests;

/// <summary>Collects through BatteryCollector as the agent does, on a CPS built here</summary>
public class BatteryCollectorTests
{
    /// <summary>
    /// Static data leaves out a battery with no manufacture date (see the test at 735), so
    /// MainBattery sets this date.
    /// </summary>
    private static readonly DateTime Made = new(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Serial number 17 is the key the SMBIOS test uses for its table entry, which ties that entry
    /// to this battery.
    /// </summary>
    private static Battery MainBattery() => new() { BatteryLocation = BatteryLocation.Main, SerialNumber = 17, ManufactureDate = Made };

    /// <summary>
    /// Defaults to all items and Laptop, a form factor that is not refused. The form factor is set
    /// before Collect because the refusal test shows the set value decides whether collection
    /// throws.
    /// </summary>
    private static List<CollectionDatatypeItem<T>> Collect<T>(object[] plugins, ItemId? itemId = null, FormFactor formFactor = FormFactor.Laptop)
    {
        var collector = new BatteryCollector(new Agent(plugins));
        collector.SetSystemGlobal(GlobalProperty.FormFactor, formFactor);
        return collector.Collect<T>(itemId ?? ItemId.All, CancellationToken.None);
    }

    /// <summary>
    /// Puts the given batteries in a CPS with no SMBIOS table, so every value comes from the
    /// battery alone.
    /// </summary>
    private static List<CollectionDatatypeItem<T>> CollectFromBatteries<T>(params Battery[] batteries) =>
        Collect<T>([new CommonPlatformServicesPlugin { Batteries = [.. batteries] }]);

    [Fact]
    public void CollectsStaticData()
    {
        var battery = MainBattery();
        battery.DesignCapacityInmWh = 54000;
        battery.ManufacturerName = "Acme";

        var item = Assert.Single(CollectFromBatteries<BatteryStaticData>(battery));

        // A battery in the Main location is expected to get the item id "Battery_Main".
        Assert.Equal(new ItemId("Battery_Main"), item.ItemId);
        Assert.Equal(BatteryStaticData.Types.BatteryLocation.Main, item.Data.Location);
        Assert.Equal(17, item.Data.SerialNumber);
        Assert.Equal(54000u, item.Data.DesignCapacityInmWh);
        Assert.Equal("Acme", item.Data.Manufacturer);
        Assert.Equal(Made, item.Data.ManufactureDate.ToDateTime());
    }

    [Fact]
    public void CollectsDynamicData()
    {
        var battery = MainBattery();
        battery.Status = "Degraded";
        // Temperature is in tenths of a kelvin, so 2982 is expected to come out as 298 kelvin. The
        // current of -1450 mA, which is negative while discharging, is expected as 1450.
        battery.Temperature = 2982;
        battery.Current = -1450;
        battery.RemainingCapacityInmWh = 40660;

        var item = Assert.Single(CollectFromBatteries<BatteryDynamicData>(battery));

        Assert.Equal(new ItemId("Battery_Main"), item.ItemId);
        Assert.Equal(BatteryStatus.Degraded, item.Data.Status);
        Assert.Equal(298u, item.Data.TemperatureInKelvin);
        Assert.Equal(1450, item.Data.CurrentInmA);
        Assert.Equal(40660u, item.Data.RemainingCapacityInmWh);
    }

    [Fact]
    public void CollectsAnalyticsData()
    {
        // Spreads 40 data bytes over two 32-byte blocks, each starting with 3 header bytes: 29
        // bytes go at offsets 3 to 31, and the other 11 go from offset 35. Byte 1 of the first
        // block holds the length, 40. The parsed analytics must equal the 40 bytes, and the raw
        // bytes are reported unchanged.
        byte[] data = Enumerable.Range(1, 40).Select(i => (byte)i).ToArray();
        byte[] raw = new byte[64];
        raw[0] = 0xA1;
        raw[1] = 40;
        raw[32] = 0xA2;
        raw[33] = 0xFF;
        data.AsSpan(0, 29).CopyTo(raw.AsSpan(3));
        data.AsSpan(29).CopyTo(raw.AsSpan(35));
        var battery = MainBattery();
        battery.RawAnalytics = raw;

        var item = Assert.Single(CollectFromBatteries<BatteryAnalyticsData>(battery));

        Assert.Equal(new ItemId("Battery_Main"), item.ItemId);
        Assert.Equal(data, item.Data.Analytics.ToByteArray());
        Assert.Equal(raw, item.Data.RawAnalytics.ToByteArray());
    }

    /// <summary>
    /// The first case has fewer bytes than one 32-byte block. The second has exactly one block but
    /// claims 40 bytes, which need two.
    /// </summary>
    [Theory]
    [InlineData(20, 10)]
    [InlineData(32, 40)]
    public void RawAnalyticsTooShortGiveNoAnalyticsButAreStillReported(int size, byte length)
    {
        byte[] raw = new byte[size];
        raw[1] = length;
        var battery = MainBattery();
        battery.RawAnalytics = raw;

        var item = Assert.Single(CollectFromBatteries<BatteryAnalyticsData>(battery));

        Assert.Null(item.Data.Analytics);
        Assert.Equal(raw, item.Data.RawAnalytics.ToByteArray());
    }

    [Fact]
    public void UnknownLocationBatterysAnalyticsAreFoundByItsStaticDataItemId()
    {
        // This battery has no location, only an instance id, and it has a manufacture date so that
        // static data includes it.
        object[] plugins = [new CommonPlatformServicesPlugin { Batteries = [new Battery { BatteryInstanceId = "BAT1", ManufactureDate = Made }] }];

        var itemId = Assert.Single(Collect<BatteryStaticData>(plugins)).ItemId;

        Assert.Single(Collect<BatteryAnalyticsData>(plugins, itemId));
    }

    [Fact]
    public void SmBiosValueWinsAndTheBatterysIsTakenWhereSmBiosHasNone()
    {
        var battery = MainBattery();
        battery.ManufacturerName = "Acme";
        battery.DeviceName = "Pack";
        // The SMBIOS entry has a manufacturer but no device name, so the manufacturer comes from
        // SMBIOS and the name falls back to the battery's "Pack".
        var smBios = new SmBiosTable { Batteries = { [17] = new SmBiosBattery { Manufacturer = "Acme Industries" } } };

        var item = Assert.Single(Collect<BatteryStaticData>([new CommonPlatformServicesPlugin { Batteries = [battery], SmBios = smBios }]));

        Assert.Equal("Acme Industries", item.Data.Manufacturer);
        Assert.Equal("Pack", item.Data.Name);
    }

    [Fact]
    public void BatteryWithNoManufactureDateIsLeftOutOfStaticData()
    {
        var undated = new Battery { BatteryLocation = BatteryLocation.Second };

        Assert.Equal(new ItemId("Battery_Main"), Assert.Single(CollectFromBatteries<BatteryStaticData>(MainBattery(), undated)).ItemId);
    }

    /// <summary>
    /// Status text that is not in the table, such as "Overheated", is expected to map to
    /// Unspecified.
    /// </summary>
    [Theory]
    [InlineData("Predict Failure", BatteryStatus.PredictFailure)]
    [InlineData("Overheated", BatteryStatus.Unspecified)]
    public void StatusTextIsLookedUpInTheStatusTable(string text, BatteryStatus expected)
    {
        var battery = MainBattery();
        battery.Status = text;

        Assert.Equal(expected, Assert.Single(CollectFromBatteries<BatteryDynamicData>(battery)).Data.Status);
    }

    /// <summary>
    /// The expected charging mode for each raw ManufacturerAccess value. When there is no value,
    /// the mode is Unknown.
    /// </summary>
    [Theory]
    [InlineData(0x0708u, ChargingModes.Rapid)]
    [InlineData(0x0008u, ChargingModes.Standard)]
    [InlineData(0x0001u, ChargingModes.Adapter)]
    [InlineData(null, ChargingModes.Unknown)]
    public void ChargingModeComesFromTheManufacturerAccessBits(uint? access, ChargingModes expected)
    {
        var battery = MainBattery();
        battery.ManufacturerAccess = access;

        Assert.Equal(expected, Assert.Single(CollectFromBatteries<BatteryDynamicData>(battery)).Data.ChargingMode);
    }

    [Fact]
    public void SingleItemIdGivesThatItemAndAnUnknownOneThrows()
    {
        object[] plugins = [new CommonPlatformServicesPlugin { Batteries = [MainBattery(), new Battery { BatteryLocation = BatteryLocation.Second }] }];

        Assert.Equal(new ItemId("Battery_Second"), Assert.Single(Collect<BatteryDynamicData>(plugins, new ItemId("Battery_Second"))).ItemId);
        // An id that matches no battery throws instead of returning an empty list.
        Assert.Throws<ArgumentOutOfRangeException>(() => Collect<BatteryDynamicData>(plugins, new ItemId("Battery_Fourth")));
    }

    [Theory]
    [InlineData(FormFactor.Desktop)]
    [InlineData(FormFactor.Monitor)]
    public void DesktopAndMonitorAreRefused(FormFactor formFactor) =>
        Assert.Throws<DatatypeNotApplicableException>(() => Collect<BatteryStaticData>([new CommonPlatformServicesPlugin()], null, formFactor));

    [Fact]
    public void NoCpsInstalledThrows() =>
        Assert.Throws<UnavailablePluginDependencyException>(() => Collect<BatteryStaticData>([]));

    [Fact]
    public void CpsWithoutBatterySupportGivesEmptyLists()
    {
        // Batteries set to null stands for a CPS that does not support batteries, which is
        // different from an empty list.
        object[] plugins = [new CommonPlatformServicesPlugin { Batteries = null }];

        Assert.Empty(Collect<BatteryStaticData>(plugins));
        Assert.Empty(Collect<BatteryDynamicData>(plugins));
        Assert.Empty(Collect<BatteryAnalyticsData>(plugins));
    }
}
