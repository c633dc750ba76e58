// Does the TechHub agent's part for BatteryCollector: reads a CPS stand-in from a JSON file, hands it to the stand-in
// agent, constructs the plug-in, gives it the form factor and collects its three datatypes.
// Usage: BatteryCollectorHost <input.json> <FormFactor> [itemId]
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Protobuf;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: BatteryCollectorHost <input.json> <FormFactor> [itemId]");
    return 2;
}

var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
var cps = JsonSerializer.Deserialize<CommonPlatformServicesPlugin>(File.ReadAllText(args[0]), options);
var collector = new BatteryCollector(new Agent(cps!));
collector.SetSystemGlobal(GlobalProperty.FormFactor, Enum.Parse<FormFactor>(args[1], true));
var itemId = args.Length > 2 ? new ItemId(args[2]) : ItemId.All;

try
{
    Print(collector.Collect<BatteryStaticData>(itemId, CancellationToken.None));
    Print(collector.Collect<BatteryDynamicData>(itemId, CancellationToken.None));
    Print(collector.Collect<BatteryAnalyticsData>(itemId, CancellationToken.None));
    return 0;
}
catch (Exception exp)
{
    Console.Error.WriteLine($"{exp.GetType().Name}: {exp.Message.ReplaceLineEndings(" ")}");
    return 1;
}

static void Print<T>(List<CollectionDatatypeItem<T>> items) where T : IMessage
{
    foreach (var item in items)
    {
        Console.WriteLine($"{typeof(T).Name} {item.ItemId}: {JsonFormatter.Default.Format(item.Data)}");
    }
}
