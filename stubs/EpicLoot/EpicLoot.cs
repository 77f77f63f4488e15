// Stand-in for EpicLoot: the mod itself, loading its config files and setting everything up.
using System.IO;
using BepInEx.Configuration;
using EpicLoot.Abilities;
using EpicLoot.Adventure;
using EpicLoot.Biomes;
using EpicLoot.Config;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot.GatedItemType;
using EpicLoot.LegendarySystem;
using EpicLoot.ShardStones;
using Newtonsoft.Json;

namespace EpicLoot
{
    public static class EpicLoot
    {
        public const string PluginId = "randyknapp.mods.epicloot";

        // Kinds of enchanting material; each exists once per rarity, e.g. "DustMagic".
        public static readonly string[] MagicMaterials = { "Dust", "Essence", "Reagent", "Runestone", "Shard", "EtchedRunestone" };

        // The adventure currencies.
        public static readonly string[] ItemNames = { "ForestToken", "IronBountyToken", "GoldBountyToken" };

        private static bool started;

        public static float GetAndvaranautRange() => ELConfig.AndvaranautRange?.Value ?? 20f;

        // Reads <dataFolder>/epicloot/*.json and sets everything up; a second call (a server sync) reloads.
        public static void Load(string dataFolder)
        {
            if (!started)
            {
                started = true;
                // BepInEx gives a plugin the file <GUID>.cfg in its config folder; this stub reads
                // it from the data folder instead.
                ELConfig.Bind(new ConfigFile(Path.Combine(dataFolder, PluginId + ".cfg"), true));
                TooltipPatch.Apply();
            }
            var folder = Path.Combine(dataFolder, "epicloot");

            BiomeDataManager.Initialize(Read<BiomesConfig>(folder, "biomes.json"));
            MagicItemEffectDefinitions.Initialize(Read<MagicItemEffectsList>(folder, "magiceffects.json"));

            Shards.ShardDefinitions = Read<ShardDefinitionsConfig>(folder, "shards.json");
            Shards.InitializeShardDefinitions();

            AbilityDefinitions.Config = Read<AbilityConfig>(folder, "abilities.json");
            AbilityDefinitions.Initialize();
            UniqueLegendaryHelper.Initialize(Read<LegendaryItemConfig>(folder, "legendaries.json"));

            LootRoller.Initialize(Read<LootConfig>(folder, "loottables.json"));
            GatedItemTypeHelper.Initialize(Read<GatedItemTypeConfig>(folder, "gateditemtypes.json"));
            AdventureDataManager.Initialize(Read<AdventureDataConfig>(folder, "adventuredata.json"));

            MaterialConversions.Initialize(Read<MaterialConversionsConfig>(folder, "materialconversions.json"));
            ShardStoneConversions.Merge();
            MaterialConversions.RaiseSetup();

            EnchantCostsHelper.Initialize(Read<EnchantingCostsConfig>(folder, "enchantcosts.json"));
            EnchantingTableUpgrades.Loaded = Read<EnchantingUpgradesConfig>(folder, "enchantingupgrades.json");
            EnchantingTableUpgrades.InitializeConfig();
        }

        // A missing file is an empty config.
        private static T Read<T>(string folder, string file) where T : new()
        {
            var path = Path.Combine(folder, file);
            if (!File.Exists(path)) return new T();
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T();
        }
    }
}
