// Stand-in for EpicLoot: its settings, bound in its BepInEx config file.
using BepInEx.Configuration;
using UnityEngine;

namespace EpicLoot.Config
{
    public enum BossBountyMode { Default, BossKillUnlocksCurrentBiomeBounties, BossKillUnlocksNextBiomeBounties }

    public enum SocketRemovalMode { Free, BreakValueless, Locked }

    public enum ShardStackingMode { Diminishing, Blocked, Full }

    public enum RuneExtractMode { ReduceEnchants, DestroyItem, KeepItem }

    public enum RuneSetExtractMode { StripSet, DestroyItem, KeepItem }

    public static class ELConfig
    {
        public static ConfigEntry<BossBountyMode> BossBountyMode;
        public static ConfigEntry<bool> RemovePurchasedGambles;
        public static ConfigEntry<bool> EnableLimitedBountiesInProgress;
        public static ConfigEntry<int> MaxInProgressBounties;
        public static ConfigEntry<float> AndvaranautRange;

        public static ConfigEntry<string>[] AbilityKeyCodes;
        public static ConfigEntry<float> SetItemDropChance;
        public static ConfigEntry<KeyCode> OverwhelmingLaunchKey;
        public static ConfigEntry<KeyCode> EarthshakerKey;
        public static ConfigEntry<KeyCode> EitrInfusionKey;
        public static ConfigEntry<KeyCode> ShieldThrowKey;
        public static ConfigEntry<KeyCode> SpiritAnimalKey;

        public static ConfigEntry<SocketRemovalMode> ShardSocketRemovalMode;
        public static ConfigEntry<ShardStackingMode> ShardStackingMode;
        public static ConfigEntry<float> ShardStackDecayFactor;
        public static ConfigEntry<int> LegendaryGiftSlotsAdded, MythicGiftSlotsAdded, AncientGiftSlotsAdded;
        // Percent, 0–100.
        public static ConfigEntry<float> LegendaryGiftSuccessChance, MythicGiftSuccessChance, AncientGiftSuccessChance;
        public static ConfigEntry<bool> AllowGiftOnItemsWithSlots;

        public static ConfigEntry<bool> EliteRunestoneDrops;
        // A fraction, 0–1.
        public static ConfigEntry<float> EliteRunestoneDropChance;
        public static ConfigEntry<float> ShardStoneDropRatio, ItemDropRatio, MaterialsDropRatio, ItemsUnidentifiedDropRatio;

        public static ConfigEntry<bool> AllowRuneSocketing;
        public static ConfigEntry<SocketRemovalMode> RuneSocketRemovalMode;
        public static ConfigEntry<bool> AllowDuplicateSocketedEffects, AllowShardstoneDuplicateItemEffect, AllowRunestoneDuplicateItemEffect;
        public static ConfigEntry<bool> RuneDiminishingReturns;
        public static ConfigEntry<float> RuneStackDecayFactor;
        public static ConfigEntry<RuneExtractMode> RuneExtractItemMode;
        public static ConfigEntry<RuneSetExtractMode> RuneSetExtractItemMode;

        internal static void Bind(ConfigFile file)
        {
            BossBountyMode = file.Bind("Adventure", "Boss Bounty Mode", Config.BossBountyMode.Default, "Whether defeating bosses unlocks bounties.");
            RemovePurchasedGambles = file.Bind("Adventure", "Remove Purchased Gambles", true, "A bought gamble leaves the offer until the next refresh.");
            EnableLimitedBountiesInProgress = file.Bind("Adventure", "Limit Bounties In Progress", true, "Limits how many bounties can run at once.");
            MaxInProgressBounties = file.Bind("Adventure", "Max Bounties In Progress", 5, "Bounties that can run at once when limited.");
            AndvaranautRange = file.Bind("Adventure", "Andvaranaut Range", 20f, "Meters within which Andvaranaut senses a treasure.");

            AbilityKeyCodes = new[]
            {
                file.Bind("Abilities", "Ability Hotkey 1", "g", "Key of the first activated ability."),
                file.Bind("Abilities", "Ability Hotkey 2", "h", "Key of the second activated ability."),
                file.Bind("Abilities", "Ability Hotkey 3", "j", "Key of the third activated ability."),
            };
            SetItemDropChance = file.Bind("Legendary", "Set Item Drop Chance", 0.15f, "Chance that a legendary drop is a set piece.");
            OverwhelmingLaunchKey = file.Bind("Set Bonuses", "Overwhelming Launch Key", KeyCode.G, "Key of the set bonus.");
            EarthshakerKey = file.Bind("Set Bonuses", "Earthshaker Key", KeyCode.G, "Key of the set bonus.");
            EitrInfusionKey = file.Bind("Set Bonuses", "Eitr Infusion Key", KeyCode.H, "Key of the set bonus.");
            ShieldThrowKey = file.Bind("Set Bonuses", "Shield Throw Key", KeyCode.H, "Key of the set bonus.");
            SpiritAnimalKey = file.Bind("Set Bonuses", "Spirit Animal Key", KeyCode.None, "Key of the set bonus.");

            ShardSocketRemovalMode = file.Bind("Shards", "Shard Socket Removal Mode", SocketRemovalMode.BreakValueless, "What happens to a shardstone taken out of its slot.");
            ShardStackingMode = file.Bind("Shards", "Shard Stacking Mode", Config.ShardStackingMode.Diminishing, "How the same effect from several stones adds up.");
            ShardStackDecayFactor = file.Bind("Shards", "Shard Stack Decay Factor", 0.5f, "Factor per further stone when diminishing.");
            LegendaryGiftSlotsAdded = file.Bind("Brokkr's Gift", "Legendary Gift Slots Added", 1, "Slots a legendary gift adds.");
            MythicGiftSlotsAdded = file.Bind("Brokkr's Gift", "Mythic Gift Slots Added", 2, "Slots a mythic gift adds.");
            AncientGiftSlotsAdded = file.Bind("Brokkr's Gift", "Ancient Gift Slots Added", 3, "Slots an ancient gift adds.");
            LegendaryGiftSuccessChance = file.Bind("Brokkr's Gift", "Legendary Gift Success Chance", 100f, "Percent.");
            MythicGiftSuccessChance = file.Bind("Brokkr's Gift", "Mythic Gift Success Chance", 100f, "Percent.");
            AncientGiftSuccessChance = file.Bind("Brokkr's Gift", "Ancient Gift Success Chance", 100f, "Percent.");
            AllowGiftOnItemsWithSlots = file.Bind("Brokkr's Gift", "Allow Gift On Items With Slots", true, "Whether items that have slots can take a gift.");

            EliteRunestoneDrops = file.Bind("Drops", "Elite Runestone Drops", true, "Whether starred creatures drop runestones.");
            EliteRunestoneDropChance = file.Bind("Drops", "Elite Runestone Drop Chance", 0.1f, "Chance (0–1) of a runestone from a starred creature.");
            ShardStoneDropRatio = file.Bind("Drops", "Shardstone Drop Ratio", 0.2f, "Share of magic drops that are shardstones.");
            ItemDropRatio = file.Bind("Drops", "Item Drop Ratio", 0.7f, "Share of magic drops that are items.");
            MaterialsDropRatio = file.Bind("Drops", "Materials Drop Ratio", 0.1f, "Share of magic drops that are materials.");
            ItemsUnidentifiedDropRatio = file.Bind("Drops", "Unidentified Items Drop Ratio", 0.1f, "Share of dropped items that are unidentified.");

            AllowRuneSocketing = file.Bind("Runes", "Allow Rune Socketing", true, "Whether runes can go into slots.");
            RuneSocketRemovalMode = file.Bind("Runes", "Rune Socket Removal Mode", SocketRemovalMode.Free, "What happens to a rune taken out of its slot.");
            AllowDuplicateSocketedEffects = file.Bind("Runes", "Allow Duplicate Socketed Effects", false, "Whether two slots can hold the same effect.");
            AllowShardstoneDuplicateItemEffect = file.Bind("Runes", "Allow Shardstone Duplicate Item Effect", false, "Whether a stone can add an effect the item already has.");
            AllowRunestoneDuplicateItemEffect = file.Bind("Runes", "Allow Runestone Duplicate Item Effect", false, "Whether a rune can add an effect the item already has.");
            RuneDiminishingReturns = file.Bind("Runes", "Rune Diminishing Returns", true, "Whether stacked runes weaken.");
            RuneStackDecayFactor = file.Bind("Runes", "Rune Stack Decay Factor", 0.5f, "Factor per further rune.");
            RuneExtractItemMode = file.Bind("Runes", "Rune Extract Item Mode", RuneExtractMode.ReduceEnchants, "What happens to an item a rune is extracted from.");
            RuneSetExtractItemMode = file.Bind("Runes", "Rune Set Extract Item Mode", RuneSetExtractMode.StripSet, "What happens to a set piece a set rune is extracted from.");
        }
    }
}
