/*
 * Checks the rules the jobs rely on against the sample data. It covers every page being filled in
 * both languages, and entries left out for a missing id, cost or weight. It also covers how links,
 * aliases, keys and rarity figures are formed, and how locales map to German or English. It only
 * reads the shared pages and log, through Page, Api and LogSince, and changes no state.
 */
using System.Linq;
using DeepTip;
using Xunit;
using static DeepTipEpicLoot.Tests.Started;

namespace DeepTipEpicLoot.Tests;

/// <summary>The rules, branches and error paths the jobs rest on, on the sample data.</summary>
public class RuleTests
{
    [Fact]
    public void Texts_FillEveryPageInBothLanguagesWithoutASkippedSectionOrPage()
    {
        foreach (var locale in new[] { "de", "en" })
            Assert.All(Api.Pages(locale).Values, p =>
            {
                Assert.False(p.Title.Length == 0 || p.Short.Length == 0 || p.Body.Length == 0, p.Key);
                // No brace may be left in any title, short text or body; the log check spans the
                // whole run, so no job may have skipped a section or page at any point.
                Assert.DoesNotContain("{", p.Title + p.Short + p.Body);
            });
        Assert.DoesNotMatch("übersprungen|nicht erklärt|fehlt", LogSince(0));
    }

    [Fact]
    public void Adventure_LeavesOutTargetsWithoutIdOrBiomeMapsWithoutCostAndLootWithoutWeight()
    {
        // The Deer target without an id is dropped, so only two Meadows targets are counted and
        // Deer appears on no page.
        Assert.StartsWith("2 bounty targets in Meadows", Page("en", "epicloot.adventure.bounty.biome.meadows").Short);
        Assert.DoesNotContain(Api.Pages("en").Values, p => p.Body.Contains("Deer"));
        // Swamp has no map cost and so gets no treasure-map page, and the Bronze axe without a
        // weight is left out of the Meadows map loot.
        Assert.False(Api.Has("epicloot.adventure.treasuremap.biome.swamp"));
        Assert.DoesNotContain("Bronze axe", Page("en", "epicloot.adventure.treasuremap.biome.meadows").Body);
    }

    [Fact]
    public void Legendary_AnUnknownGuaranteedEffectStaysPlainText()
    {
        var body = Page("en", LegendaryGlossary.UniqueKey("EmberFang")).Body;
        // An effect the glossary does not know stays a plain list item, while a known one is
        // linked and followed by its value range per rarity.
        Assert.Contains("\n- SoulHarvest", body);
        Assert.Contains("\n- [[epicloot.effect.addfiredamage|+X% Fire Damage]]: Legendary 10–15%, Mythic 15–20%", body);
    }

    [Fact]
    public void Effects_ANameSharedWithTheLowHealthTwinBelongsToTheBaseEffectAndValuelessHasNoValues()
    {
        Assert.Contains("Damage", Page("en", EffectGlossary.Key("ModifyDamage")).Aliases);
        // The name Damage belongs only to ModifyDamage, never to its low-health twin;
        // Indestructible has no values section, and a value step of 0.5 is spelled out.
        Assert.DoesNotContain("Damage", Page("en", EffectGlossary.Key("ModifyDamageLowHealth")).Aliases);
        Assert.DoesNotContain("**Values:**", Page("en", EffectGlossary.Key("Indestructible")).Body);
        Assert.Contains("(in steps of 0.5)", Page("en", EffectGlossary.Key("ModifyDamage")).Body);
    }

    [Fact]
    public void Tables_KeysKeepOnlyLowerCaseLettersDigitsUnderscoreAndDash()
    {
        Assert.Equal("epicloot.loot.table.treasuremapchest_meadows", TableGlossary.Key("TreasureMapChest_Meadows"));
        // Lower-casing and dropping all but letters, digits, underscore and dash turns Troll-2 (Ä)
        // into troll-2: the space, brackets and Ä all go.
        Assert.Equal("epicloot.loot.table.troll-2", TableGlossary.Key("Troll-2 (Ä)"));
        // The rarity mix is rounded to one decimal, so the parts can sum to slightly over 100:
        // here 25 + 52.5 + 18.8 + 3.8 = 100.1.
        Assert.Equal("25% non-magic, 52.5% Magic, 18.8% Rare, 3.8% Epic", Page("en", TableGlossary.Key("TreasureMapChest_Meadows")).Body.Split("Rarity: ")[1].TrimEnd('.'));
    }

    [Fact]
    public void Texts_AnyLocaleButGermanIsEnglishAndFollowReportsOnlyAChange()
    {
        // Only German forms map to de; fr, null and English all give en.
        Assert.Equal(new[] { "de", "de", "de", "en", "en", "en" },
            new[] { "de", "de-DE", "German", "fr", null, "English" }.Select(Texts.Normalize));
        Assert.Equal("German", Texts.Language("de-AT"));
        // The language has not changed, so Follow reports false; German texts load with a comma as
        // the decimal separator.
        Assert.False(Texts.Follow());
        Assert.Equal(",", Texts.Load<AdventureGlossary.Lang>("adventure", "de").Culture.NumberFormat.NumberDecimalSeparator);
    }
}
