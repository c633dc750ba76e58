using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins.Tests;

/// <summary>Collects through BatteryCollector as the agent does, on a CPS built here</summary>
public class BatteryCollectorTests
{
    private readonly CommonPlatformServicesPlugin _cps = new()
    {
        Batteries = [new Battery
        {
            BatteryLocation = BatteryLocation.Main,
            SerialNumber = 17,
            DesignCapacityInmWh = 54000,
            ManufactureDate = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc),
            ManufacturerName = "Acme",
        }],
    };

    private List<CollectionDatatypeItem<T>> Collect<T>(ItemId itemId, FormFactor formFactor = FormFactor.Laptop)
    {
        var collector = new BatteryCollector(new Agent(_cps));
        collector.SetSystemGlobal(GlobalProperty.FormFactor, formFactor);
        return collector.Collect<T>(itemId, CancellationToken.None);
    }

    [Fact]
    public void CollectsStaticData()
    {
        var item = Assert.Single(Collect<BatteryStaticData>(ItemId.All));

        Assert.Equal(new ItemId("Battery_Main"), item.ItemId);
        Assert.Equal(BatteryStaticData.Types.BatteryLocation.Main, item.Data.Location);
        Assert.Equal(17, item.Data.SerialNumber);
        Assert.Equal(54000u, item.Data.DesignCapacityInmWh);
        Assert.Equal("Acme", item.Data.Manufacturer);
        Assert.Equal(new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc), item.Data.ManufactureDate.ToDateTime());
    }
}
