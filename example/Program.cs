// Starts the plugin as BepInEx and the game do, with the stand-ins of stubs/, and prints what it registered.
// Usage: dotnet run --project example [-- <data folder>]   (default: stubs/data/)
using System;
using System.Linq;
using DeepTip;
using EpicLoot.Config;

var folder = args.Length > 0 ? args[0] : Hosts.SampleData;
Console.WriteLine($"== Load: EpicLoot and the plugin, data from {folder}");
Hosts.LoadPlugin(folder);
Console.WriteLine("== The game starts (English)");
Hosts.StartGame();
Console.WriteLine("== The game switches to German");
Localization.instance.SetLanguage("German");
Hosts.Frames(2);
Console.WriteLine("== A server changes EpicLoot's setting ShardStackingMode");
ELConfig.ShardStackingMode.Value = ShardStackingMode.Full;
Hosts.Frames(1);

foreach (var locale in Api.Locales.OrderBy(l => l))
{
    var pages = Api.Pages(locale);
    Console.WriteLine($"\n== {pages.Count} pages in {locale}");
    // Ordinal order makes the listing independent of the machine's culture, so two runs over the
    // same data print the same sequence.
    foreach (var page in pages.Values.OrderBy(p => p.Key, StringComparer.Ordinal))
    {
        Console.WriteLine($"\n# {page.Key}  ({page.Owner})\ntitle: {page.Title}\nshort: {page.Short}\n{page.Body}");
        if (page.Aliases.Count > 0) Console.WriteLine("aliases: " + string.Join(", ", page.Aliases));
        if (page.See.Count > 0) Console.WriteLine("see: " + string.Join(", ", page.See));
    }
}

Console.WriteLine("\n== Values");
foreach (var name in Api.ValueNames.Where(n => n.StartsWith("el_adv_")).OrderBy(n => n))
    Console.WriteLine($"{name}: de {Api.Value(name, "de")} | en {Api.Value(name, "en")}");

Console.WriteLine("\n== Item tooltips (German)");
foreach (var item in ObjectDB.instance.m_items)
    Console.WriteLine($"\n# {item.name}\n{ItemDrop.ItemData.GetTooltip(item.GetComponent<ItemDrop>().m_itemData, 1, false)}");
