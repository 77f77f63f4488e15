/*
 * Checks each job of the plugin end to end on the sample data. Pages are read through Page, the
 * log through LogMark and LogSince, and the game is advanced with Hosts.Frames. Some hooks
 * register pages again within the same call, while others only mark work that a later frame's
 * Update does, so those tests assert absence before the frame and presence after it. All tests
 * share one started plugin and the game's static state, so a test that changes a setting, the
 * config or the language restores it in finally and runs frames again, leaving the pages as the
 * other tests expect them.
 */
using System.Linq;
using DeepTip;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Config;
using EpicLoot.LegendarySystem;
using EpicLoot.ShardStones;
using UnityEngine;
using Xunit;
using static DeepTipEpicLoot.Tests.Started;

namespace DeepTipEpicLoot.Tests;

/// <summary>One test per job, through the plugin as the example starts it.</summary>
public class JobTests
{
    [Fact]
    public void Start_AwakeSetsUpTheLogAndEachFrameRunsUpdate()
    {
        // The mark is taken first so that LogSince(mark) holds only what this test causes, not
        // lines left by earlier tests.
        var mark = LogMark;
        Assert.Equal("DeepTip EpicLoot", Plugin.Log.SourceName);
        LegendaryGlossary.MarkDirty();
        // MarkDirty builds nothing by itself: the count line shows up only after one frame, when
        // the legendary pages are rebuilt from the sample's two uniques, two set pieces and one
        // set.
        Hosts.Frames(1);
        Assert.Contains("2 Unikate, 2 Set-Teile und 1 Sets erklärt", LogSince(mark));
    }

    [Fact]
    public void Concepts_RegistersTheEpicLootPagePerLanguage()
    {
        Assert.Equal("EpicLoot", Page("de", "epicloot").Title);
        Assert.Contains("Beute-Mod", Page("de", "epicloot").Short);
        Assert.Contains("loot mod", Page("en", "epicloot").Short);
        // LogSince(0) scans the whole log since start, so no job may have reported the missing-DLL
        // text at any point.
        Assert.DoesNotContain("fehlt in der DLL", LogSince(0));
    }

    [Fact]
    public void Effects_ArePagesRebuiltOnEffectSetupAndNewShardDefinitions()
    {
        var page = Page("en", EffectGlossary.Key("AddFireDamage"));
        Assert.Equal("+X% Fire Damage", page.Title);
        Assert.StartsWith("Adds fire damage to the weapon's hits.", page.Body);
        Assert.Contains("**Note:**", page.Body);
        Assert.Contains("[[epicloot.effect.modifydamage|+X% Damage]], AddFrostDamage.", page.Body);
        Assert.Contains("Fire Damage", page.Aliases);
        Assert.Equal("Feuerschaden", Page("de", EffectGlossary.Key("AddFireDamage")).Aliases[0]);

        // A server sync fires EpicLoot's effect setup: the pages are back at once.
        Api.Unregister("DeepTip_EpicLoot.Effekte");
        // Loading the sample data after the group was unregistered fires the effect setup, which
        // registers the pages again within the same call, so Has is true with no frame run.
        EpicLoot.EpicLoot.Load(Hosts.SampleData);
        Assert.True(Api.Has(EffectGlossary.Key("AddFireDamage")));

        // New shard definitions: the pages follow one frame later.
        Api.Unregister("DeepTip_EpicLoot.Effekte");
        MagicItemEffectDefinitions.AllDefinitions.Remove("ThunderStrike");
        // After the definition is removed and the shard definitions are set up again, the page is
        // still absent: this hook only defers the rebuild to the next frame.
        Shards.InitializeShardDefinitions();
        Assert.False(Api.Has(EffectGlossary.Key("ThunderStrike")));
        Hosts.Frames(1);
        // After that frame the effect is back, and its body carries the section for effects
        // obtained only from shardstones.
        Assert.Contains("**Only from shardstones:**", Page("en", EffectGlossary.Key("ThunderStrike")).Body);
    }

    [Fact]
    public void Legendary_UniqueSetAndIndexPagesAreBuiltInUpdateAfterAHook()
    {
        Api.Unregister("DeepTip_EpicLoot.Legendaer");
        // RefreshDerived only marks the legendary pages for rebuilding, so the index stays missing
        // until one frame has run.
        UniqueLegendaryHelper.RefreshDerived();
        Assert.False(Api.Has("epicloot.legendary.index"));
        Hosts.Frames(1);

        Assert.Contains("[[epicloot.legendary.emberfang|Emberfang]]", Page("en", "epicloot.legendary.index").Body);
        Assert.Contains("[[epicloot.set.keeper|", Page("en", "epicloot.set.index").Body);
        // A set piece's page links its set by the set's key and English name.
        var piece = Page("en", LegendaryGlossary.UniqueKey("KeeperHelm")).Body;
        Assert.Contains("[[epicloot.set.keeper|The Keeper's Watch]]", piece);
        var set = Page("de", LegendaryGlossary.SetKey("Keeper")).Body;
        Assert.Contains("[[epicloot.effect.bulwark|", set);
        Assert.Contains("auszulösen mit B/H/J, Abklingzeit 3 min", set);
    }

    [Fact]
    public void Adventure_BountyMapAndGamblePagesPerBiomeAndBoss()
    {
        var meadows = Page("en", "epicloot.adventure.bounty.biome.meadows");
        Assert.Equal("Bounties in Meadows", meadows.Title);
        // One bounty line as built from the sample: target, token kind and count, coin reward, and
        // the minions with their count.
        Assert.Contains("**Neck** (iron bounty): 1 iron bounty tokens, 50 coins; with minions: 2× Greyling", meadows.Body);
        Assert.Contains("[[epicloot.adventure.bounty.biome.blackforest|", Page("en", "epicloot.adventure.bounty.biomes").Body);
        Assert.Contains("Kostet 50 Münzen", Page("de", "epicloot.adventure.treasuremap.biome.meadows").Short);
        Assert.Contains("[[epicloot.adventure.treasuremap.biome.blackforest|", Page("de", "epicloot.adventure.treasuremap.biomes").Body);
        Assert.Contains("[[epicloot.adventure.gamble.prices.meadows|", Page("en", "epicloot.adventure.gamble.prices").Body);
        Assert.Contains("Huntsman bow: 10000 coins", Page("en", "epicloot.adventure.gamble.prices.blackforest").Body);
    }

    [Fact]
    public void Values_AreComputedInTheRequestersLocaleAndReadQuestionMarkWithoutData()
    {
        // The requester's locale picks the number format: de-DE gives a decimal comma, fr falls
        // back to English and gives a point, and the name German is accepted as a locale too.
        Assert.Equal("1,5", Api.Value("el_adv_bounty_adds_health", "de-DE"));
        Assert.Equal("1.5", Api.Value("el_adv_bounty_adds_health", "fr"));
        Assert.Equal("alle 2 Tage", Api.Value("el_adv_map_every", "German"));
        var config = AdventureDataManager.Config;
        try
        {
            // Config is static and shared by every test, so it is restored in finally; with no
            // data the value reads a question mark.
            AdventureDataManager.Config = null;
            Assert.Equal("?", Api.Value("el_adv_map_prices", "en"));
        }
        finally { AdventureDataManager.Config = config; }
    }

    [Fact]
    public void Shards_StoneMaterialAndSettingsPagesAreRebuiltOneFrameAfterASettingChange()
    {
        Assert.Contains("Ember", Page("en", "epicloot.shardstone.ember").Title);
        Assert.StartsWith("Enchanting material:", Page("en", ShardGlossary.MaterialKey("DustMagic")).Body);
        var before = Page("en", "epicloot.shardslots.serverconfig").Body;
        Assert.Contains("Runestones from elite creatures: 25%", before);
        try
        {
            ELConfig.ShardStackingMode.Value = ShardStackingMode.Blocked;
            // The setting change leaves the page untouched until the next frame, and then both the
            // server-settings page and the stone's page describe the blocked stacking.
            Assert.Equal(before, Page("en", "epicloot.shardslots.serverconfig").Body);
            Hosts.Frames(1);
            Assert.Contains("Same effect from several shardstones: does not stack", Page("en", "epicloot.shardslots.serverconfig").Body);
            Assert.Contains("Stones with the same effect do not stack.", Page("en", "epicloot.shardstone.ember").Body);
        }
        finally
        {
            // Restoring Diminishing and running one more frame rebuilds these pages as they were,
            // for the tests that read them later.
            ELConfig.ShardStackingMode.Value = ShardStackingMode.Diminishing;
            Hosts.Frames(1);
        }
    }

    [Fact]
    public void Tables_ShowDropCountsAndRarityMixPerLevelWithAnOverview()
    {
        // ZNetScene.Awake brings the creatures: the pages are back at once, titled with their names.
        Api.Unregister("DeepTip_EpicLoot.Tabellen");
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        // The title uses the creature's name, not its prefab name Greydwarf_Elite.
        Assert.Equal("Loot of Greydwarf brute", Page("en", TableGlossary.Key("Greydwarf_Elite")).Title);
        // Greyling's table in both languages: 70% no drop and 30% one item, with three quarters
        // Magic and one quarter Rare; the German text puts a space before each percent sign.
        Assert.Equal("Drops none (70%) or 1 (30%). Rarity: 75% Magic, 25% Rare.", Page("en", TableGlossary.Key("Greyling")).Body);
        Assert.Equal("Drops: keiner (70 %) oder 1 (30 %). Seltenheit: 75 % Magisch, 25 % Selten.", Page("de", TableGlossary.Key("Greyling")).Body);
        Assert.Contains("**Level 3:**", Page("en", TableGlossary.Key("Troll")).Body);
        // Splitting the index body on the link prefix gives one piece more than there are links,
        // so with 3 tables there are 4 pieces and Length - 1 is 3, one link per loot table.
        Assert.Equal(LootRoller.LootTables.Count, Page("en", "epicloot.loot.table").Body.Split("\n- [[epicloot.loot.table.").Length - 1);
        Assert.Contains("[[epicloot.loot.table|", Page("en", ShardGlossary.MaterialKey("DustMagic")).Body);
    }

    [Fact]
    public void TooltipLinks_LinkTheEffectNamesOfAMagicItemOnly()
    {
        var sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
        // The stub tooltip holds only name and description, so every effect line and link asserted
        // after them is added on top of it for this magic sword, with the value kept outside the
        // link.
        Assert.Equal("Iron sword\nA sword of iron.\n+5% [[epicloot.effect.addfiredamage|Fire Damage]]\n[[epicloot.effect.indestructible|Indestructible]]",
            ItemDrop.ItemData.GetTooltip(sword, 1, false));
        // Two effects of the same name: each line links its own effect's page, no link inside a link.
        var bronze = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData;
        Assert.Equal("Bronze sword\nA sword of bronze.\n+8% [[epicloot.effect.modifydamagelowhealth|Damage]] (Low Health)\n+4% [[epicloot.effect.modifydamage|Damage]]",
            ItemDrop.ItemData.GetTooltip(bronze, 1, false));
        var axe = ObjectDB.instance.GetItemPrefab("AxeBronze").GetComponent<ItemDrop>().m_itemData;
        // An item without magic effects keeps the plain tooltip, with no link added.
        Assert.Equal("Bronze axe\nAn axe of bronze.", ItemDrop.ItemData.GetTooltip(axe, 1, false));
    }

    [Fact]
    public void LanguageFollow_ASwitchRebuildsEveryGlossaryNewLanguageFirst()
    {
        var mark = LogMark;
        try
        {
            // Switching to German and running two frames puts German first in the locales and
            // rebuilds every glossary, each job logging its own line.
            Localization.instance.SetLanguage("German");
            Hosts.Frames(2);
            Assert.Equal(["de", "en"], Texts.Locales);
            var log = LogSince(mark);
            Assert.Contains("Sprache de: EpicLoot-Einträge werden für de und en neu gebaut", log);
            foreach (var line in new[] { "EpicLoot-Effekte erklärt", "EpicLoot-Abenteuer erklärt", "Beutetabellen erklärt", "Sets erklärt", "Splittersteine und" })
                Assert.Contains(line, log);
            var sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
            // The tooltip follows the switch as well, linking the same effect page under its
            // German name.
            Assert.Contains("+5% [[epicloot.effect.addfiredamage|Feuerschaden]]", ItemDrop.ItemData.GetTooltip(sword, 1, false));
        }
        finally
        {
            // Switching back in finally, again with two frames, puts English first again so later
            // tests read English pages.
            Localization.instance.SetLanguage("English");
            Hosts.Frames(2);
        }
        Assert.Equal(["en", "de"], Texts.Locales);
    }
}
