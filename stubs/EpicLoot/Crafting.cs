// Stand-in for EpicLoot: material conversions, enchanting costs, sacrifice products and enchanting table upgrades.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot.Crafting;
using EpicLoot.ShardStones;
using EpicLoot_UnityLib;

namespace EpicLoot.Crafting
{
    public enum MaterialConversionType { Upgrade, Convert, Junk, ShardStoneUpgrade }

    public class ItemAmountConfig
    {
        public string Item;
        public int Amount;
    }

    public class MaterialConversionRequirement
    {
        public string Item;
        public int Amount;
    }

    public class MaterialConversion
    {
        public MaterialConversionType Type;
        public string Product;
        public int Amount = 1;
        public List<MaterialConversionRequirement> Resources = new();
    }

    public class MaterialConversionsConfig
    {
        public List<MaterialConversion> MaterialConversions = new();
    }

    public static class MaterialConversions
    {
        public static MaterialConversionsConfig Config;
        public static event Action OnSetupMaterialConversions;

        internal static void Initialize(MaterialConversionsConfig config)
        {
            Config = config ?? new MaterialConversionsConfig();
            Config.MaterialConversions ??= new List<MaterialConversion>();
            Config.MaterialConversions.RemoveAll(c => c == null || string.IsNullOrEmpty(c.Product));
        }

        internal static void RaiseSetup() => OnSetupMaterialConversions?.Invoke();
    }

    public class EnchantCostConfig
    {
        public List<string> ItemTypes = new();
        public ItemRarity Rarity;
        public List<ItemAmountConfig> Cost = new();
    }

    public class RuneCostConfig
    {
        public ItemRarity Rarity;
        public List<ItemAmountConfig> Cost = new();
    }

    public class DisenchantCostsConfig : PerRarity<List<ItemAmountConfig>>
    {
        public List<ItemAmountConfig> GetForRarity(ItemRarity rarity) => For(rarity) ?? new List<ItemAmountConfig>();
    }

    public class IdentifyTypeConfig
    {
        public string Localization;
        public List<ItemAmountConfig> Costs = new();
    }

    // A sacrifice rule: what an item matching it gives back.
    public class DisenchantProductsConfig
    {
        public List<string> ItemNames = new();
        public List<string> ItemTypes = new();
        public ItemRarity Rarity;
        public bool IsMagic;
        public bool IsUnidentified;
        public List<string> AmmoTypeSuffixes = new();
        public List<ItemAmountConfig> Products = new();
    }

    public class EnchantingCostsConfig
    {
        public List<EnchantCostConfig> EnchantCosts = new();
        public List<EnchantCostConfig> AugmentCosts = new();
        public List<RuneCostConfig> RuneExtractCosts = new();
        public List<RuneCostConfig> RuneEtchCosts = new();
        public List<RuneCostConfig> RuneSetExtractCosts = new();
        public List<RuneCostConfig> RuneSetEtchCosts = new();
        public DisenchantCostsConfig DisenchantCosts;
        public Dictionary<string, IdentifyTypeConfig> IdentifyTypes = new();
        public List<DisenchantProductsConfig> DisenchantProducts = new();
    }

    public class UpgradeCostsConfig
    {
        // Per feature: step 0 unlocks it, step n reaches level n.
        public List<List<ItemAmountConfig>> Sacrifice, ConvertMaterials, Enchant, Augment, Disenchant, Rune, Storage;
    }

    public class EnchantingUpgradesConfig
    {
        public UpgradeCostsConfig UpgradeCosts;
    }
}

namespace EpicLoot.CraftingV2
{
    public static class EnchantCostsHelper
    {
        public static EnchantingCostsConfig Config;
        public static event Action OnSetupEnchantingCosts;

        internal static void Initialize(EnchantingCostsConfig config)
        {
            Config = config ?? new EnchantingCostsConfig();
            OnSetupEnchantingCosts?.Invoke();
        }

        // The products of the first sacrifice rule the item matches; empty when none does.
        public static List<ItemAmountConfig> GetSacrificeProducts(ItemDrop.ItemData item)
        {
            var result = new List<ItemAmountConfig>();
            if (item == null || Config?.DisenchantProducts == null) return result;
            var prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            var magic = item.GetMagicItem();
            var rarity = magic != null ? magic.Rarity : RarityFromName(prefab);
            var material = IsMaterial(prefab);

            foreach (var rule in Config.DisenchantProducts)
            {
                if (rule == null) continue;
                var named = rule.ItemNames?.Count > 0;
                var ammo = rule.AmmoTypeSuffixes?.Count > 0;
                if (named && !rule.ItemNames.Contains(prefab)) continue;
                if (ammo && !rule.AmmoTypeSuffixes.Any(s => !string.IsNullOrEmpty(s) && prefab.EndsWith(s, StringComparison.Ordinal))) continue;
                // The Valheim stand-in knows no item types; EpicLoot's own materials count as "Material".
                if (rule.ItemTypes?.Count > 0 && !(material && rule.ItemTypes.Contains("Material"))) continue;
                if (rule.IsUnidentified != (magic?.IsUnidentified == true)) continue;
                if ((rule.IsMagic || ammo) && rarity != rule.Rarity) continue;
                // A plain rule (no names, no magic) is for items without magic.
                if (!named && !ammo && !rule.IsMagic && rarity != null) continue;
                return (rule.Products ?? new List<ItemAmountConfig>()).Where(p => p != null && !string.IsNullOrEmpty(p.Item))
                    .Select(p => new ItemAmountConfig { Item = p.Item, Amount = p.Amount }).ToList();
            }
            return result;
        }

        private static ItemRarity? RarityFromName(string prefab)
        {
            if (prefab.EndsWith("_" + Shards.ShardIndicator, StringComparison.Ordinal))
            {
                var parts = prefab.Split('_');
                return parts.Length == 3 && Enum.TryParse<ItemRarity>(parts[1], out var stone) ? stone : null;
            }
            foreach (ItemRarity rarity in Enum.GetValues(typeof(ItemRarity)))
                if (prefab.Length > rarity.ToString().Length && prefab.EndsWith(rarity.ToString(), StringComparison.Ordinal)) return rarity;
            return null;
        }

        private static bool IsMaterial(string prefab) =>
            prefab.EndsWith("_" + Shards.ShardIndicator, StringComparison.Ordinal)
            || global::EpicLoot.EpicLoot.ItemNames.Contains(prefab)
            || global::EpicLoot.EpicLoot.MagicMaterials.Any(kind => Enum.GetNames(typeof(ItemRarity)).Any(r => prefab == kind + r));
    }

    public static class EnchantingTableUpgrades
    {
        public static EnchantingUpgradesConfig Config;
        internal static EnchantingUpgradesConfig Loaded;

        // Takes the loaded upgrade costs, every feature with a step list and no null steps.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitializeConfig()
        {
            var costs = Loaded?.UpgradeCosts ?? new UpgradeCostsConfig();
            static List<List<ItemAmountConfig>> Steps(List<List<ItemAmountConfig>> steps) =>
                (steps ?? new List<List<ItemAmountConfig>>()).Select(s => s ?? new List<ItemAmountConfig>()).ToList();
            Config = new EnchantingUpgradesConfig
            {
                UpgradeCosts = new UpgradeCostsConfig
                {
                    Sacrifice = Steps(costs.Sacrifice),
                    ConvertMaterials = Steps(costs.ConvertMaterials),
                    Enchant = Steps(costs.Enchant),
                    Augment = Steps(costs.Augment),
                    Disenchant = Steps(costs.Disenchant),
                    Rune = Steps(costs.Rune),
                    Storage = Steps(costs.Storage),
                },
            };
        }

        public static string GetFeatureName(EnchantingFeature feature) => "$mod_epicloot_feature_" + feature.ToString().ToLowerInvariant();
    }
}

namespace EpicLoot_UnityLib
{
    public enum EnchantingFeature { Sacrifice, ConvertMaterials, Enchant, Augment, Disenchant, Rune, Storage }
}
