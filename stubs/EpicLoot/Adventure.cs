// Stand-in for EpicLoot: adventure data (bounties, treasure maps, gambles, secret stash), biomes and boss-gated item types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot.Biomes;
using Biome = Heightmap.Biome;

namespace EpicLoot.Adventure
{
    public class BountyTargetAddConfig
    {
        public string ID;
        public int Count;
    }

    public class BountyTargetConfig
    {
        public string TargetID;
        public string Biome;
        public int RewardIron;
        public int RewardGold;
        public int RewardCoins;
        public List<BountyTargetAddConfig> Adds = new();

        public Biome GetBiome() => BiomeDataManager.Parse(Biome);
    }

    public class BountyNamesConfig
    {
        public float ChanceForSpecialName;
    }

    public class BountiesConfig
    {
        public int RefreshInterval;
        public int IronMinLevel, IronMaxLevel;
        public int GoldMinLevel, GoldMaxLevel;
        public int AddsMinLevel, AddsMaxLevel;
        public float IronHealthMultiplier = 1, GoldHealthMultiplier = 1, AddsHealthMultiplier = 1;
        public BountyNamesConfig Names;
        public List<BountyTargetConfig> Targets = new();
    }

    public class TreasureMapBiomeInfoConfig
    {
        public string Biome;
        public int Cost;
        public float MinRadius, MaxRadius;
        public int ForestTokens, IronTokens, GoldTokens, Coins;

        public Biome GetBiome() => BiomeDataManager.Parse(Biome);
    }

    public class SecretStashItemConfig
    {
        public string Item;
        public int CoinsCost;
        public int ForestTokenCost;
        public int IronBountyTokenCost;
        public int GoldBountyTokenCost;
    }

    public class TreasureMapConfig
    {
        public int? RefreshInterval;
        public bool ScaleRadiiToWorldSize;
        public float MinimapAreaRadius;
        public List<TreasureMapBiomeInfoConfig> BiomeInfo = new();
        public List<SecretStashItemConfig> SaleItems = new();
    }

    public class GambleCostConfig
    {
        public string Item;
        public int CoinsCost;
    }

    public class GambleConfig
    {
        public int RefreshInterval;
        public List<string> Gambles = new();
        public List<GambleCostConfig> GambleCosts = new();
        public int GamblesCount, ForestTokenGamblesCount, IronBountyGamblesCount, GoldBountyGamblesCount;
        public float ForestTokenGambleCoinsCost;
        public int ForestTokenGambleCostMin, ForestTokenGambleCostMax;
        public float IronBountyGambleCoinsCost;
        public int IronBountyGambleCost;
        public float GoldBountyGambleCoinsCost;
        public int GoldBountyGambleCost;
        // Column 0 is non-magic, then one column per rarity.
        public float[] GambleRarityChance;
        // One such row per ItemRarity (by its int value).
        public float[][] GambleRarityChanceByRarity;
    }

    public class SecretStashConfig
    {
        public int RefreshInterval;
        public List<SecretStashItemConfig> Materials = new();
        public List<SecretStashItemConfig> OtherItems = new();
    }

    public class AdventureDataConfig
    {
        public BountiesConfig Bounties;
        public TreasureMapConfig TreasureMap;
        public GambleConfig Gamble;
        public SecretStashConfig SecretStash;
    }

    public static class AdventureDataManager
    {
        public static AdventureDataConfig Config;
        public static event Action OnSetupAdventureData;

        internal static void Initialize(AdventureDataConfig config)
        {
            Config = config ?? new AdventureDataConfig();
            OnSetupAdventureData?.Invoke();
        }
    }
}

namespace EpicLoot.Biomes
{
    public class BiomeDefinition
    {
        public Biome Biome;
        public string Name;
        public List<string> BossDefeatedKeys = new();
    }

    public class BiomesConfig
    {
        public List<BiomeDefinition> Biomes = new();
    }

    public static class BiomeDataManager
    {
        public static List<BiomeDefinition> BiomesInOrder = new();
        public static event Action OnBiomeDataInitialized;

        internal static void Initialize(BiomesConfig config)
        {
            BiomesInOrder = (config?.Biomes ?? new List<BiomeDefinition>()).Where(b => b != null && b.Biome != Biome.None).ToList();
            OnBiomeDataInitialized?.Invoke();
        }

        // A biome named in a config file; None when empty or unknown.
        internal static Biome Parse(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return Biome.None;
            name = name.Trim();
            var configured = BiomesInOrder.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            if (configured != null) return configured.Biome;
            return Enum.GetValues(typeof(Biome)).Cast<Biome>()
                .FirstOrDefault(b => string.Equals(b.ToString(), name, StringComparison.OrdinalIgnoreCase));
        }

        // "BlackForest"; empty for None or a combination of biomes.
        public static string GetName(Biome biome)
        {
            if (biome == Biome.None) return "";
            var configured = BiomesInOrder.FirstOrDefault(b => b.Biome == biome)?.Name;
            if (!string.IsNullOrEmpty(configured)) return configured;
            return Enum.IsDefined(typeof(Biome), biome) ? biome.ToString() : "";
        }

        // "$biome_blackforest"; empty when the biome has no name.
        public static string GetLocalizationToken(Biome biome)
        {
            var name = GetName(biome);
            return name.Length == 0 ? "" : "$biome_" + name.ToLowerInvariant();
        }
    }
}

namespace EpicLoot.GatedItemType
{
    public class GatedItemInfo
    {
        public string Item;
        // The global key of the boss that must be defeated; none for an ungated item.
        public string Boss;
    }

    public class GatedItemTypeInfo
    {
        public string Type;
        public List<GatedItemInfo> Items = new();
    }

    public class GatedItemTypeConfig
    {
        public List<GatedItemTypeInfo> ItemTypes = new();
    }

    public static class GatedItemTypeHelper
    {
        public const string NoBoss = "none";
        public static Dictionary<string, Dictionary<string, List<string>>> ItemsByTypeAndBoss;

        // Groups each item type's items by the boss that unlocks them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize(GatedItemTypeConfig config)
        {
            var result = new Dictionary<string, Dictionary<string, List<string>>>();
            foreach (var type in config?.ItemTypes ?? new List<GatedItemTypeInfo>())
            {
                if (string.IsNullOrEmpty(type?.Type)) continue;
                if (!result.TryGetValue(type.Type, out var byBoss)) result[type.Type] = byBoss = new Dictionary<string, List<string>>();
                foreach (var item in type.Items ?? new List<GatedItemInfo>())
                {
                    if (string.IsNullOrEmpty(item?.Item)) continue;
                    var boss = string.IsNullOrWhiteSpace(item.Boss) ? NoBoss : item.Boss.Trim();
                    if (!byBoss.TryGetValue(boss, out var items)) byBoss[boss] = items = new List<string>();
                    if (!items.Contains(item.Item)) items.Add(item.Item);
                }
            }
            ItemsByTypeAndBoss = result;
        }
    }
}
