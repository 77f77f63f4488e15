/*
 * Builds DeepTip glossary entries for EpicLoot legendary items: one per standalone unique, one per
 * set piece, one per set, and two index pages. It builds them once for every locale in
 * Texts.Locales. Harmony postfixes on EpicLoot's refresh and ability setup only raise a dirty
 * flag. Update turns that flag into a Rebuild, and it also rebuilds once more when Localization
 * appears after a build made without it. Rebuild removes everything registered under Owner, then
 * hands DeepTip one JSON document per locale. Build works out display names and which of them may
 * serve as aliases, then writes each entry through Append using the per-kind builders and their
 * text helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.Abilities;
using EpicLoot.LegendarySystem;
using HarmonyLib;
using UnityEngine;

namespace DeepTipEpicLoot
{
    /// <summary>
    /// Erklärt Unikate, Set-Teile und Sets. Jedes Unikat und jedes Set hat
    /// einen eigenen Schlüssel; zwei Verzeichnisseiten listen sie auf. Der
    /// Name eines Eintrags wird zum Alias, solange ihn kein anderer Eintrag
    /// und kein Effekt trägt.
    /// </summary>
    internal static class LegendaryGlossary
    {
        /// <summary>
        /// Every registration uses this owner, so one Unregister call in Rebuild drops all entries
        /// of the previous build before the new ones go in.
        /// </summary>
        private const string Owner = "DeepTip_EpicLoot.Legendaer";

        private const string UniquePrefix = "epicloot.legendary.";
        private const string SetPrefix = "epicloot.set.";

        /// <summary>
        /// Upper bound for the "short" text: Clamp cuts anything longer to 137 characters plus an
        /// ellipsis.
        /// </summary>
        private const int ShortLength = 140;

        /// <summary>
        /// Raised by MarkDirty (hooks and Patch), consumed and cleared by Update.
        /// </summary>
        private static bool dirty;
        /// <summary>
        /// False while the last build ran without Localization.instance; Update then forces one
        /// more build as soon as localization exists.
        /// </summary>
        private static bool builtWithLocalization;
        /// <summary>
        /// Cache for the ELConfig type, resolved by name and shared by AbilityKeys and ConfigValue;
        /// while the type is not found it stays null and is looked up again on each call.
        /// </summary>
        private static Type elConfig;

        /// <summary>
        /// Takes no parameters, so it can serve as a postfix on both hooked methods regardless of
        /// their signatures.
        /// </summary>
        internal static void MarkDirty()
        {
            dirty = true;
        }

        /// <summary>
        /// Unikate und Sets werden neu gebaut, sobald EpicLoot seine
        /// Unikat-Daten auffrischt oder die Fähigkeiten initialisiert.
        /// 
        /// Die Hooks auf EpicLoots Methoden setzen nur ein Flag. Anmelden
        /// passiert erst in Update.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            // A failure here is only logged; the MarkDirty call after the try still requests the
            // start-up build.
            try
            {
                var marker = new HarmonyMethod(typeof(LegendaryGlossary), nameof(MarkDirty));
                // Both targets are looked up by name; a null result skips that hook, and only the
                // missing refresh method is reported.
                var refresh = AccessTools.Method(typeof(UniqueLegendaryHelper), "RefreshDerived");
                var abilityInit = AccessTools.Method(typeof(AbilityDefinitions), "Initialize");

                if (refresh != null)
                {
                    harmony.Patch(refresh, postfix: marker);
                }
                else
                {
                    Plugin.Log.LogWarning("UniqueLegendaryHelper.RefreshDerived fehlt; Unikate und Sets werden nur beim Start erklärt.");
                }

                if (abilityInit != null)
                {
                    harmony.Patch(abilityInit, postfix: marker);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Unikat-Erklärungen nicht angemeldet: " + e);
            }

            // Runs whether or not patching succeeded, so at least one build happens on the next
            // Update.
            MarkDirty();
        }

        /// <summary>
        /// Meant to be called repeatedly; when nothing is dirty and localization state is
        /// unchanged, it returns at once.
        /// </summary>
        internal static void Update()
        {
            // Ein Aufbau ohne Lokalisierung wird wiederholt, sobald sie da ist.
            if (!builtWithLocalization && Localization.instance != null)
            {
                dirty = true;
            }

            if (!dirty)
            {
                return;
            }

            // The flag is cleared before building, so a MarkDirty raised while Rebuild runs leads
            // to another build on the next Update. A build that fails is not retried until
            // something marks the glossary dirty again.
            dirty = false;
            // Recorded before Rebuild, even if Rebuild returns early because EpicLoot has no data
            // yet.
            builtWithLocalization = Localization.instance != null;
            Rebuild();
        }

        /// <summary>
        /// Schlüssel aus der Unikat-ID des Spiels. Ihre Großschreibung und
        /// Sonderzeichen übernimmt er nicht.
        /// </summary>
        internal static string UniqueKey(string id)
        {
            // Example: UniqueKey("Frost-Axe") gives "epicloot.legendary.frost_axe".
            return UniquePrefix + SafeId(id);
        }

        internal static string SetKey(string id)
        {
            return SetPrefix + SafeId(id);
        }

        private static string SafeId(string id)
        {
            // Lowercases with the invariant culture and replaces every character outside a–z, 0–9
            // and underscore with an underscore, keeping the length. IDs that differ only in case
            // or in such characters therefore produce the same key.
            var lower = id.ToLowerInvariant();
            return new string(lower.Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' ? c : '_').ToArray());
        }

        private static void Rebuild()
        {
            try
            {
                // With no uniques and no sets, it returns before Unregister, so entries from an
                // earlier build stay registered.
                if (UniqueLegendaryHelper.AllUniques.Count == 0 && UniqueLegendaryHelper.AllSets.Count == 0)
                {
                    return;
                }

                // Entries with a null or empty ID are dropped. Sorting by ordinal ID keeps the
                // JSON order, the rivals lists and the log counts the same from one build to the
                // next.
                var uniques = UniqueLegendaryHelper.AllUniques.Values
                    .Where(u => u != null && !string.IsNullOrEmpty(u.ID))
                    .OrderBy(u => u.ID, StringComparer.Ordinal).ToList();
                var sets = UniqueLegendaryHelper.AllSets.Values
                    .Where(s => s != null && !string.IsNullOrEmpty(s.ID))
                    .OrderBy(s => s.ID, StringComparer.Ordinal).ToList();

                // Removes the old entries once, before the loop registers a fresh document for
                // each locale.
                DeepTip.Api.Unregister(Owner);

                // Only the first locale's counts go to the log; the other locales build from the
                // same lists.
                Counts first = null;
                foreach (var locale in Texts.Locales)
                {
                    var counts = new Counts();
                    DeepTip.Api.Register(Owner, Build(Words.For(locale), uniques, sets,
                        Texts.EpicLoot(locale), counts), locale);
                    first = first ?? counts;
                }

                // If Texts.Locales is empty, nothing is registered and the log reports zeros.
                var c = first ?? new Counts();
                Plugin.Log.LogInfo($"{c.Uniques} Unikate, {c.Pieces} Set-Teile und {c.Sets} Sets erklärt"
                    + (c.Failed > 0 ? $", {c.Failed} übersprungen (Fehler oben)" : ""));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Unikate und Sets nicht erklärt: " + e);
            }
        }

        /// <summary>
        /// Returns the text of one JSON object: "$locale" first, then uniques and set pieces, then
        /// sets, then the two index pages. The aliases dictionary built here doubles as the name
        /// table passed to every builder.
        /// </summary>
        private static string Build(Words w, List<LegendaryInfo> uniques, List<LegendarySetInfo> sets,
            Dictionary<string, object> table, Counts counts)
        {
            // Ein Name, den mehrere Einträge tragen, wird kein Alias.
            var aliases = new Dictionary<string, string>();
            foreach (var u in uniques)
            {
                aliases[UniqueKey(u.ID)] = Name(u.Name, u.ID, table);
            }
            foreach (var s in sets)
            {
                aliases[SetKey(s.ID)] = Name(s.Name, s.ID, table);
            }

            // Names carried by more than one key, compared case-insensitively. Example: a unique
            // and a set both named "Draugr" mean neither entry gets that alias.
            var shared = new HashSet<string>(aliases.Values
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)
                .Select(g => g.Key), StringComparer.OrdinalIgnoreCase);

            // Effektnamen gehören den Effekt-Einträgen und werden ebenfalls kein Alias.
            foreach (var def in MagicItemEffectDefinitions.AllDefinitions.Values.Where(d => d != null))
            {
                // Each effect's display name is added too, so a legendary with the same name as an
                // effect never claims it as an alias.
                shared.Add(EffectGlossary.Name(EffectGlossary.Display(def, table)));
            }

            // Per-build cache of effect type to title, shared by all builders. It is rebuilt per
            // locale because the title depends on the locale's table.
            var titles = new Dictionary<string, string>();
            // Keys this build writes, so See links to them survive Append's filter even though
            // DeepTip does not know them yet. It holds every unique and set key, including any
            // whose entry later fails.
            var own = new HashSet<string>(aliases.Keys) { "epicloot.legendary.index", "epicloot.set.index" };

            var json = new StringBuilder("{\n\"$locale\": ");
            json.Append(Json.Quote(w.Lang.Code));

            // Read once per build and used by every set-piece entry.
            var setChance = SetChance();

            foreach (var u in uniques)
            {
                // Each entry is fully built before Append writes it, so an exception skips just
                // that item, counts it as failed and leaves the JSON untouched.
                try
                {
                    var key = UniqueKey(u.ID);
                    // Set pieces get the Piece layout and count as pieces; everything else counts
                    // as a standalone unique.
                    var isPiece = UniqueLegendaryHelper.IsSetPiece(u);
                    var entry = isPiece
                        ? Piece(w, u, aliases, table, setChance, titles)
                        : Unique(w, u, uniques, aliases, table, titles);
                    Append(json, key, entry, aliases[key], shared, own);

                    if (isPiece) counts.Pieces++;
                    else counts.Uniques++;
                }
                catch (Exception e)
                {
                    counts.Failed++;
                    Plugin.Log.LogWarning("Unikat " + u.ID + " nicht erklärt: " + e.Message);
                }
            }

            foreach (var s in sets)
            {
                try
                {
                    var key = SetKey(s.ID);
                    // Sets follow the uniques, so a set entry's piece links always point at keys
                    // written earlier in the same document.
                    Append(json, key, Set(w, s, aliases, table, titles), aliases[key], shared, own);
                    counts.Sets++;
                }
                catch (Exception e)
                {
                    counts.Failed++;
                    Plugin.Log.LogWarning("Set " + s.ID + " nicht erklärt: " + e.Message);
                }
            }

            // Index pages pass a null alias, so they never get one.
            Append(json, "epicloot.legendary.index", UniqueIndex(w, uniques, aliases), null, shared, own);
            Append(json, "epicloot.set.index", SetIndex(w, sets, aliases), null, shared, own);

            return json.Append("\n}").ToString();
        }

        private static void Append(StringBuilder json, string key, Entry e, string alias,
            HashSet<string> shared, HashSet<string> own)
        {
            // Each member starts with ",\n"; this relies on "$locale" always being written first,
            // so there is always a preceding member.
            json.Append(",\n").Append(Json.Quote(key)).Append(": {\"title\": ").Append(Json.Quote(e.Title));
            json.Append(", \"short\": ").Append(Json.Quote(Clamp(e.Short)));
            json.Append(", \"body\": ").Append(Json.Quote(e.Body));
            // An alias needs at least 4 characters and must not be shared. Example: "Axe" is
            // skipped as too short, "Mjolnir" is kept if no other entry or effect uses it.
            if (alias != null && alias.Length >= 4 && !shared.Contains(alias))
            {
                json.Append(", \"aliases\": [").Append(Json.Quote(alias)).Append(']');
            }

            // Links are kept only to keys written in this build or already known to DeepTip;
            // duplicates are removed, and the "see" array is left out when no link remains.
            var see = e.See.Where(k => own.Contains(k) || DeepTip.Api.Has(k)).Distinct().ToList();
            if (see.Count > 0)
            {
                json.Append(", \"see\": [").Append(string.Join(", ", see.Select(Json.Quote))).Append(']');
            }
            json.Append('}');
        }

        // --- Unikat --------------------------------------------------------------

        private static Entry Unique(Words w, LegendaryInfo u, List<LegendaryInfo> all,
            Dictionary<string, string> names, Dictionary<string, object> table, Dictionary<string, string> titles)
        {
            // Names come from the aliases dictionary, so the title matches the alias candidate
            // exactly.
            var name = names[UniqueKey(u.ID)];
            var tiers = UniqueLegendaryHelper.GetRarities(u);
            var tierText = Tiers(tiers, w);
            // Basis is escaped in the body but passed unescaped into Short, which Clamp reduces to
            // plain text.
            var basis = Basis(u.Requirements, w);
            var guaranteedTitles = GuaranteedTitles(u, table, titles);

            var body = new StringBuilder();
            body.Append(string.Format(w.UniqueIntro, Esc(name), tierText)).Append('\n');
            body.Append("**" + w.Base + "** ").Append(Esc(basis)).Append('.');
            body.Append("\n\n").Append(Guaranteed(w, u, tiers, table, titles));
            body.Append('\n').Append(EffectCount(w, u, tiers)).Append(Looks(w, u));

            // Andere Unikate mit gleicher Voraussetzung und gemeinsamer Stufe.
            var signature = Signature(u.Requirements);
            // Rivals are other standalone uniques whose requirement signature is identical and
            // that share at least one rarity. Example: two uniques both limited to swords, one
            // Epic/Legendary and one Legendary only, link to each other. Order follows the ordinal
            // ID sort.
            var rivals = all.Where(o => !ReferenceEquals(o, u) && !UniqueLegendaryHelper.IsSetPiece(o)
                    && Signature(o.Requirements) == signature
                    && UniqueLegendaryHelper.GetRarities(o).Intersect(tiers).Any())
                .Select(o => "[[" + UniqueKey(o.ID) + "|" + Label(names[UniqueKey(o.ID)]) + "]]").ToList();
            if (rivals.Count > 0)
            {
                body.Append(' ').Append(string.Format(w.Rivals, string.Join(", ", rivals)));
            }

            return new Entry
            {
                Title = name,
                Short = string.Format(w.UniqueShort, tierText, basis,
                    guaranteedTitles.Count > 0 ? string.Join(", ", guaranteedTitles) : w.None),
                Body = body.ToString(),
                See = { "epicloot.unique", "epicloot.unique.roll", "epicloot.unique.guaranteed", "epicloot.legendary.index" },
            };
        }

        private static Entry Piece(Words w, LegendaryInfo u, Dictionary<string, string> names,
            Dictionary<string, object> table, float setChance, Dictionary<string, string> titles)
        {
            var name = names[UniqueKey(u.ID)];
            // A piece with no set gets an empty set ID, so its set key is the bare prefix and its
            // label is empty. Append later drops that link unless DeepTip knows the key.
            var setId = UniqueLegendaryHelper.GetSetForLegendaryItem(u) ?? "";
            var setKey = SetKey(setId);
            // If the set has no entry in this build, the raw set ID serves as its name.
            var setName = names.TryGetValue(setKey, out var n) ? n : setId;
            var tiers = UniqueLegendaryHelper.GetRarities(u);
            var tierText = Tiers(tiers, w);
            var basis = Basis(u.Requirements, w);

            var body = new StringBuilder();
            body.Append(string.Format(w.PieceIntro, Esc(name), "[[" + setKey + "|" + Label(setName) + "]]", tierText)).Append('\n');
            body.Append("**" + w.Base + "** ").Append(Esc(basis)).Append('.');
            body.Append("\n\n").Append(Guaranteed(w, u, tiers, table, titles));
            body.Append('\n').Append(EffectCount(w, u, tiers)).Append(Looks(w, u));
            // Example: a drop chance of 0.15 is shown through Pct as 15 in the locale's percent
            // format.
            body.Append("\n\n").Append(string.Format(w.PieceRoll, Pct(setChance, w)));

            return new Entry
            {
                Title = name,
                Short = string.Format(w.PieceShort, setName, tierText, basis),
                Body = body.ToString(),
                See = { setKey, "epicloot.sets", "epicloot.sets.roll", "epicloot.unique.guaranteed" },
            };
        }

        // --- Set -----------------------------------------------------------------

        private static Entry Set(Words w, LegendarySetInfo s, Dictionary<string, string> names,
            Dictionary<string, object> table, Dictionary<string, string> titles)
        {
            var name = names[SetKey(s.ID)];
            var tiers = UniqueLegendaryHelper.GetRarities(s);
            var tierText = Tiers(tiers, w);
            // Pieces needed for the full set, as EpicLoot computes it. It is compared below with
            // the number of distinct listed piece IDs.
            var full = UniqueLegendaryHelper.GetFullSetCount(s);

            var pieces = (s.LegendaryIDs ?? new List<string>()).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            // Only bonuses that carry an effect type are kept. They are sorted by the piece count
            // that activates them, so the list reads from smallest to largest threshold.
            var bonuses = (s.SetBonuses ?? new List<SetBonusInfo>())
                .Where(b => b != null && b.Effect != null && !string.IsNullOrEmpty(b.Effect.Type))
                .OrderBy(b => b.Count).ToList();

            var body = new StringBuilder();
            body.Append(string.Format(w.SetPieces, full));
            foreach (var id in pieces)
            {
                body.Append("\n- ");
                if (UniqueLegendaryHelper.AllUniques.TryGetValue(id, out var u) && u != null)
                {
                    // Known pieces become links followed by their basis; the helper's AllUniques
                    // is looked up with the raw ID, not the sanitized key.
                    body.Append("[[" + UniqueKey(id) + "|" + Label(names[UniqueKey(id)]) + "]] – ")
                        .Append(Esc(Basis(u.Requirements, w)));
                }
                else
                {
                    // Eine ID ohne Eintrag wird nicht weggelassen.
                    body.Append(Esc(id)).Append(' ').Append(w.Undefined);
                }
            }

            body.Append("\n\n").Append(w.SetBonuses);
            foreach (var bonus in bonuses)
            {
                body.Append("\n- ").Append(string.Format(w.From, bonus.Count)).Append(' ')
                    .Append(Bonus(w, bonus, tiers, table, titles));
            }

            var looks = SetLooks(w, s);
            // Example: 6 distinct pieces with a full set of 5 appends MorePieces with 6 and 5. The
            // note is never added when the full count is 0.
            var extra = full > 0 && pieces.Count > full;
            if (looks.Length > 0 || extra)
            {
                // The looks sentence and the extra-pieces note share one paragraph, separated by a
                // space only when both are present.
                body.Append("\n\n").Append(looks);
                if (extra)
                {
                    body.Append(looks.Length > 0 ? " " : "").Append(string.Format(w.MorePieces, pieces.Count, full));
                }
            }

            // Distinct activation counts in ascending order, e.g. "2, 4"; SetShort shows "–" when
            // the set has no bonuses.
            var thresholds = string.Join(", ", bonuses.Select(b => b.Count).Distinct());

            return new Entry
            {
                Title = name,
                Short = string.Format(w.SetShort, pieces.Count, tierText, full, thresholds.Length > 0 ? thresholds : "–"),
                Body = body.ToString(),
                See = { "epicloot.sets", "epicloot.sets.bonus", "epicloot.sets.count", "epicloot.sets.values", "epicloot.set.index" },
            };
        }

        // --- Verzeichnisse -------------------------------------------------------

        private static Entry UniqueIndex(Words w, List<LegendaryInfo> uniques, Dictionary<string, string> names)
        {
            // Lists standalone uniques only, sorted by display name with the current culture
            // ignoring case; the intro and short text use that filtered count.
            var list = uniques.Where(u => !UniqueLegendaryHelper.IsSetPiece(u))
                .OrderBy(u => names[UniqueKey(u.ID)], StringComparer.CurrentCultureIgnoreCase).ToList();
            var body = new StringBuilder(string.Format(w.UniqueIndexIntro, list.Count));
            foreach (var u in list)
            {
                body.Append("\n- ").Append("[[" + UniqueKey(u.ID) + "|" + Label(names[UniqueKey(u.ID)]) + "]] – ")
                    .Append(Esc(Basis(u.Requirements, w))).Append(" (")
                    .Append(Tiers(UniqueLegendaryHelper.GetRarities(u), w)).Append(')');
            }
            return new Entry
            {
                Title = w.UniqueIndexTitle,
                Short = string.Format(w.UniqueIndexShort, list.Count),
                Body = body.ToString(),
                See = { "epicloot.unique", "epicloot.set.index" },
            };
        }

        private static Entry SetIndex(Words w, List<LegendarySetInfo> sets, Dictionary<string, string> names)
        {
            var body = new StringBuilder(string.Format(w.SetIndexIntro, sets.Count));
            // Piece counts use the same filtering as Set (non-empty, distinct IDs), so index lines
            // agree with set entries.
            foreach (var s in sets.OrderBy(s => names[SetKey(s.ID)], StringComparer.CurrentCultureIgnoreCase))
            {
                var pieces = (s.LegendaryIDs ?? new List<string>()).Where(id => !string.IsNullOrEmpty(id)).Distinct().Count();
                body.Append("\n- ").Append("[[" + SetKey(s.ID) + "|" + Label(names[SetKey(s.ID)]) + "]] – ")
                    .Append(string.Format(w.SetIndexLine, pieces, Tiers(UniqueLegendaryHelper.GetRarities(s), w)));
            }
            return new Entry
            {
                Title = w.SetIndexTitle,
                Short = string.Format(w.SetIndexShort, sets.Count),
                Body = body.ToString(),
                See = { "epicloot.sets", "epicloot.legendary.index" },
            };
        }

        // --- Bausteine -----------------------------------------------------------

        private static string Guaranteed(Words w, LegendaryInfo u, List<ItemRarity> tiers,
            Dictionary<string, object> table, Dictionary<string, string> titles)
        {
            // Only entries with an effect type are listed; an entry whose type has no definition
            // appears as escaped plain text with no link or range.
            var effects = (u.GuaranteedMagicEffects ?? new List<GuaranteedMagicEffect>()).Where(g => g != null && !string.IsNullOrEmpty(g.Type)).ToList();
            if (effects.Count == 0)
            {
                return "**" + w.GuaranteedLabel + "** " + w.None + ".";
            }

            var text = new StringBuilder("**" + w.GuaranteedLabel + "**");
            foreach (var g in effects)
            {
                text.Append("\n- ");
                if (!MagicItemEffectDefinitions.TryGet(g.Type, out var def))
                {
                    text.Append(Esc(g.Type));
                    continue;
                }
                var display = EffectGlossary.Display(def, table);

                text.Append("[[" + EffectGlossary.Key(def.Type) + "|" + Label(EffectTitle(def, table, titles)) + "]]");

                // Je Stufe die Spanne aus EpicLoots Rollgrenzen, als Prozent, wenn
                // der Anzeigetext eins zeigt; sind alle Stufen gleich, steht die
                // Spanne nur einmal. Ohne Platzhalter bleibt nur der Titel.
                if (!display.Contains("{"))
                {
                    continue;
                }
                // A '%' anywhere in the display text switches every range of this effect to
                // percent format.
                var percent = display.Contains("%");
                var parts = new List<string>();
                var values = new List<string>();
                foreach (var tier in tiers)
                {
                    // A rarity without a roll range for this unique is left out. Ranges are
                    // collected per rarity in the order GetRarities returns.
                    var range = MagicItemEffectDefinitions.GetRollRange(def, tier, u.ID);
                    if (range == null) continue;
                    var value = Range(range.MinValue, range.MaxValue, percent, w);
                    values.Add(value);
                    parts.Add(w.Lang.Rarities[(int)tier] + " " + value);
                }
                if (parts.Count > 0)
                {
                    // One shared value is printed once with AllTiers, e.g. "10–15" plus the
                    // AllTiers word for Epic and Legendary. A single rarity always keeps its name,
                    // because the shortcut needs more than one part.
                    text.Append(": ").Append(values.Distinct().Count() == 1 && parts.Count > 1
                        ? values[0] + " " + w.AllTiers : string.Join(", ", parts));
                }
            }
            return text.ToString();
        }

        private static string EffectCount(Words w, LegendaryInfo u, List<ItemRarity> tiers)
        {
            // A fixed effect count overrides everything else, so no rolled counts and no "at
            // least" note are shown.
            if (u.GuaranteedEffectCount > 0)
            {
                return "**" + w.CountLabel + "** " + string.Format(w.CountFixed, u.GuaranteedEffectCount) + ".";
            }

            // Counts every non-null guaranteed entry, including those without a type.
            var pinned = (u.GuaranteedMagicEffects ?? new List<GuaranteedMagicEffect>()).Count(g => g != null);
            var parts = new List<string>();
            var fewestRolled = int.MaxValue;
            foreach (var tier in tiers)
            {
                List<int> counts;
                try
                {
                    // Effect counts with a positive weight for this rarity, without the extra
                    // rules the false flag disables. Example: weights for 2 and 3 effects give
                    // "Epic 2–3"; a single count gives "Epic 2". fewestRolled keeps the smallest
                    // count across all rarities.
                    counts = LootRoller.GetEffectCountsPerRarity(tier, false)
                        .Where(c => c.Value > 0).Select(c => c.Key).ToList();
                }
                catch (Exception)
                {
                    // Ohne Tabelle fehlt die Zahl dieser Stufe, nicht der ganze Eintrag.
                    continue;
                }
                if (counts.Count == 0) continue;
                fewestRolled = Math.Min(fewestRolled, counts.Min());
                parts.Add(w.Lang.Rarities[(int)tier] + " "
                    + (counts.Min() == counts.Max() ? counts.Min().ToString() : counts.Min() + "–" + counts.Max()));
            }

            var text = "**" + w.CountLabel + "** " + (parts.Count > 0 ? string.Format(w.CountRolled, string.Join(", ", parts)) : w.CountRolledPlain);
            // The note appears when more effects are guaranteed than the smallest rolled count: 3
            // guaranteed against a minimum of 2 adds "at least 3". With no table read, fewestRolled
            // stays MaxValue, counts as 0, and any guaranteed effect adds the note.
            if (pinned > 0 && pinned > (fewestRolled == int.MaxValue ? 0 : fewestRolled))
            {
                text += string.Format(w.CountAtLeast, pinned);
            }
            return text + ".";
        }

        /// <summary>
        /// Each part starts with a space so the result can be appended directly after the preceding
        /// sentence; with no aura and no texture it is empty.
        /// </summary>
        private static string Looks(Words w, LegendaryInfo u)
        {
            var sentence = "";
            if (!string.IsNullOrEmpty(u.EquipFx))
            {
                sentence += " " + w.Aura;
            }
            if (u.TextureReplacements != null && u.TextureReplacements.Count > 0)
            {
                sentence += " " + w.Texture;
            }
            return sentence;
        }

        private static string Bonus(Words w, SetBonusInfo bonus, List<ItemRarity> tiers,
            Dictionary<string, object> table, Dictionary<string, string> titles)
        {
            // A bonus whose effect type has no definition is shown as the escaped type name only.
            if (!MagicItemEffectDefinitions.TryGet(bonus.Effect.Type, out var def))
            {
                return Esc(bonus.Effect.Type);
            }

            var text = new StringBuilder("[[" + EffectGlossary.Key(def.Type) + "|" + Label(EffectTitle(def, table, titles)) + "]]");

            if (EffectGlossary.Display(def, table).Contains("{") && tiers.Count > 0)
            {
                // One value per rarity, index-aligned with tiers. Equal values print once;
                // otherwise each rarity shows its own value, e.g. "Rare 5 / Epic 8".
                var values = tiers.Select(r => SetBonusEvaluator.GetBonusValue(bonus, r)).ToList();
                text.Append(", X = ");
                text.Append(values.Distinct().Count() == 1 ? EffectGlossary.Num(values[0], w.Lang)
                    : string.Join(" / ", tiers.Select((r, i) => w.Lang.Rarities[(int)r] + " " + EffectGlossary.Num(values[i], w.Lang))));
            }

            if (!string.IsNullOrEmpty(def.Ability) && AbilityDefinitions.TryGetAbilityDef(def.Ability, out var ability) && ability != null)
            {
                // The link goes to the ability's own page only if DeepTip already knows it,
                // otherwise to the general ability page.
                var page = "epicloot.ability." + SafeId(ability.ID);
                var name = "[[" + (DeepTip.Api.Has(page) ? page : "epicloot.ability") + "|" + w.Ability + "]]";
                // Triggerable abilities fire by themselves, Activated ones name the configured
                // ability keys, and every other mode counts as passive.
                var how = ability.ActivationMode == AbilityActivationMode.Triggerable ? w.ByItself
                    : ability.ActivationMode == AbilityActivationMode.Activated ? string.Format(w.OnKey, AbilityKeys())
                    : w.Passive;
                text.Append("; ").Append(name).Append(", ").Append(how);
                if (ability.Cooldown > 0f)
                {
                    text.Append(", ").Append(string.Format(w.Cooldown, Duration(ability.Cooldown, w)));
                }
            }
            else if (SetHotkeys.TryGetValue(def.Type, out var field))
            {
                var key = ConfigValue(field) is KeyCode code && code != KeyCode.None ? code.ToString() : w.NoKey;
                text.Append("; ").Append(string.Format(w.OwnKey, key));
            }

            return text.ToString();
        }

        private static string SetLooks(Words w, LegendarySetInfo s)
        {
            // Visual features are listed in a fixed order; returning "" when there are none lets
            // Set skip the paragraph.
            var items = new List<string>();
            if (s.ArmorTint != null) items.Add(w.LookTint);
            if (s.WeaponGlow != null) items.Add(w.LookWeapon);
            if (s.HandGlow != null) items.Add(w.LookHands);
            if (s.DrawArrow != null) items.Add(w.LookArrow);
            if (s.BodyAura != null) items.Add(w.LookAura);
            if (s.FullSetFx != null && s.FullSetFx.Count > 0) items.Add(w.LookParticles);
            return items.Count == 0 ? "" : string.Format(w.Looks, string.Join(", ", items));
        }

        /// <summary>
        /// Worauf ein Gegenstand passt: erlaubte Typen, Fertigkeiten, Namen,
        /// Stufen und Ja/Nein-Felder, dann die Ausschlüsse.
        /// </summary>
        private static string Basis(MagicItemEffectRequirements q, Words w)
        {
            // No requirements means any item.
            if (q == null)
            {
                return w.AnyItem;
            }
            var lang = w.Lang;

            var allowed = new List<string>();
            // Item types are de-duplicated. Skills go in parentheses after the types, or into
            // SkillWeapons when no types are given.
            var slots = q.AllowedItemTypes?.Count > 0 ? string.Join(", ", q.AllowedItemTypes.Distinct().Select(lang.ItemType)) : "";
            var skills = q.AllowedSkillTypes?.Count > 0 ? string.Join(", ", q.AllowedSkillTypes.Distinct().Select(t => lang.Skill(t.ToString()))) : "";
            if (slots.Length > 0)
            {
                allowed.Add(skills.Length > 0 ? slots + " (" + skills + ")" : slots);
            }
            else if (skills.Length > 0)
            {
                allowed.Add(string.Format(lang.SkillWeapons, skills));
            }
            if (q.AllowedItemNames?.Count > 0)
            {
                allowed.Add(string.Join(", ", q.AllowedItemNames.Select(ItemName)));
            }
            if (q.AllowedRarities?.Count > 0)
            {
                allowed.Add(string.Format(lang.OnlyRarity, string.Join(", ", q.AllowedRarities.Select(r => lang.Rarities[(int)r]))));
            }
            // Every public bool? field of the requirements is checked; fields left null are
            // skipped, while true and false both produce a Flag text.
            foreach (var f in typeof(MagicItemEffectRequirements).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Nur die gesetzten Ja/Nein-Felder.
                if (f.FieldType != typeof(bool?)) continue;
                if (!(f.GetValue(q) is bool flag)) continue;
                allowed.Add(lang.Flag(f.Name, flag));
            }
            // Allowed parts are joined with "; ", and when nothing is allowed the text falls back
            // to "any item".
            var text = allowed.Count > 0 ? string.Join("; ", allowed) : w.AnyItem;

            // Ausschlüsse gelten immer, auch wenn nichts ausdrücklich erlaubt ist.
            var blocked = new List<string>();
            if (q.ExcludedItemTypes?.Count > 0) blocked.Add(string.Join(", ", q.ExcludedItemTypes.Select(lang.ItemType)));
            if (q.ExcludedSkillTypes?.Count > 0) blocked.Add(string.Join(", ", q.ExcludedSkillTypes.Select(t => lang.Skill(t.ToString()))));
            if (q.ExcludedItemNames?.Count > 0) blocked.Add(string.Join(", ", q.ExcludedItemNames.Select(ItemName)));
            if (blocked.Count > 0)
            {
                text += "; " + w.Except + " " + string.Join(", ", blocked);
            }
            return text;
        }

        /// <summary>
        /// Vergleichbarer Text aller Felder einer Voraussetzung; Listen werden
        /// sortiert.
        /// </summary>
        private static string Signature(MagicItemEffectRequirements q)
        {
            // Two null requirements give equal signatures, but a requirements object with every
            // field empty still writes each field name, so it never matches null.
            if (q == null)
            {
                return "";
            }
            var text = new StringBuilder();
            foreach (var f in typeof(MagicItemEffectRequirements).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var value = f.GetValue(q);
                text.Append(f.Name).Append('=');
                if (value == null)
                {
                    text.Append(';');
                    continue;
                }
                // The string check comes first because a string is itself enumerable and would
                // otherwise be split into sorted characters. Other collections are sorted
                // ordinally so their order does not affect the comparison.
                if (!(value is string s))
                {
                    text.Append(value is System.Collections.IEnumerable items
                        ? string.Join(",", items.Cast<object>().Select(o => o?.ToString() ?? "").OrderBy(x => x, StringComparer.Ordinal))
                        : value.ToString());
                }
                else
                {
                    text.Append(s);
                }
                text.Append(';');
            }
            return text.ToString();
        }

        /// <summary>
        /// Lokalisiert $-Namen, sofern die Lokalisierung sie kennt; andere Namen
        /// löst das Effekt-Glossar auf.
        /// </summary>
        private static string ItemName(string item)
        {
            if (item.StartsWith("$") && Localization.instance != null)
            {
                var name = Localization.instance.Localize(item);
                // Localize results starting with '[' are treated as unresolved, and the token is
                // returned as it was.
                return name.StartsWith("[") ? item : name;
            }
            return EffectGlossary.ItemName(item);
        }

        /// <summary>
        /// Fallback chain: the locale table, then Localization, then the token itself unless it
        /// starts with "$", then the ID. Example: an unknown "$item_x" ends up as the item's ID. An
        /// empty plain text also falls back to the ID.
        /// </summary>
        private static string Name(string token, string id, Dictionary<string, object> table)
        {
            if (string.IsNullOrEmpty(token))
            {
                return id;
            }
            var raw = EffectGlossary.Lookup(table, token);
            if (string.IsNullOrEmpty(raw) && Localization.instance != null)
            {
                var name = Localization.instance.Localize(token);
                raw = name.StartsWith("[") ? null : name;
            }
            if (string.IsNullOrEmpty(raw))
            {
                raw = token.StartsWith("$") ? id : token;
            }
            var plain = EffectGlossary.Plain(raw);
            return plain.Length > 0 ? plain : id;
        }

        private static string EffectTitle(MagicItemEffectDefinition def, Dictionary<string, object> table, Dictionary<string, string> titles)
        {
            // Each effect type is turned into a title once per build and reused by Guaranteed,
            // Bonus and GuaranteedTitles.
            if (!titles.TryGetValue(def.Type, out var title))
            {
                title = EffectGlossary.Title(EffectGlossary.Display(def, table));
                titles[def.Type] = title;
            }
            return title;
        }

        private static List<string> GuaranteedTitles(LegendaryInfo u, Dictionary<string, object> table, Dictionary<string, string> titles)
        {
            // Types without a definition appear under their raw type name.
            return (u.GuaranteedMagicEffects ?? new List<GuaranteedMagicEffect>())
                .Where(g => g != null && !string.IsNullOrEmpty(g.Type))
                .Select(g => MagicItemEffectDefinitions.TryGet(g.Type, out var def) ? EffectTitle(def, table, titles) : g.Type)
                .ToList();
        }

        private static string Tiers(List<ItemRarity> tiers, Words w)
        {
            // "–" stands for an item with no rarities; each rarity indexes the locale's Rarities
            // array by its enum value.
            return tiers.Count == 0 ? "–" : string.Join(", ", tiers.Select(r => w.Lang.Rarities[(int)r]));
        }

        private static string Range(float min, float max, bool percent, Words w)
        {
            // Nearly equal bounds print as one number. Example: 5 and 5 give "5", 5 and 10 give
            // "5–10"; percent then wraps the whole text.
            var text = Mathf.Approximately(min, max) ? EffectGlossary.Num(min, w.Lang) : EffectGlossary.Num(min, w.Lang) + "–" + EffectGlossary.Num(max, w.Lang);
            return percent ? w.Lang.Pct(text) : text;
        }

        private static string Pct(float fraction, Words w)
        {
            return w.Lang.Pct(EffectGlossary.Num(fraction * 100f, w.Lang));
        }

        private static string Duration(float seconds, Words w)
        {
            // Whole minutes from 120 s upward use minutes. Example: 180 s gives "3 min", 90 s and
            // 60 s stay in seconds.
            return seconds >= 120 && Mathf.Approximately(seconds % 60, 0f)
                ? string.Format(w.Minutes, EffectGlossary.Num(seconds / 60f, w.Lang))
                : string.Format(w.Seconds, EffectGlossary.Num(seconds, w.Lang));
        }

        /// <summary>
        /// Die eingestellten Fähigkeitstasten aus ELConfig, sonst G/H/J.
        /// </summary>
        private static string AbilityKeys()
        {
            try
            {
                elConfig = elConfig ?? AccessTools.TypeByName("EpicLoot.Config.ELConfig");
                // Reads the static AbilityKeyCodes array of config entries, keeps the non-empty
                // string values in upper case and joins them with "/". Any failure or an empty
                // result falls back to "G/H/J".
                if (elConfig != null && AccessTools.Field(elConfig, "AbilityKeyCodes")?.GetValue(null) is Array codes)
                {
                    var keys = codes.Cast<object>()
                        .Select(e => (e as ConfigEntryBase)?.BoxedValue as string)
                        .Where(k => !string.IsNullOrEmpty(k)).Select(k => k.ToUpperInvariant()).ToList();
                    if (keys.Count > 0)
                    {
                        return string.Join("/", keys);
                    }
                }
            }
            catch (Exception)
            {
            }
            return "G/H/J";
        }

        /// <summary>
        /// Der Wert eines ELConfig-Eintrags, oder nichts, wenn es ELConfig oder
        /// den Eintrag nicht gibt.
        /// </summary>
        private static object ConfigValue(string field)
        {
            try
            {
                elConfig = elConfig ?? AccessTools.TypeByName("EpicLoot.Config.ELConfig");
                // Reads a static config entry field and returns its boxed value; a missing type,
                // field or entry, or any exception, gives null.
                return elConfig == null ? null : (AccessTools.Field(elConfig, field)?.GetValue(null) as ConfigEntryBase)?.BoxedValue;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Die eingestellte Chance, sonst 0.15.
        /// </summary>
        private static float SetChance()
        {
            // Only a float value counts; anything else, including a missing entry, falls back to
            // 0.15.
            return ConfigValue("SetItemDropChance") is float f ? f : 0.15f;
        }

        /// <summary>
        /// Eckige Klammern und der senkrechte Strich gehören zu DeepTips
        /// Linkschreibweise und werden im Linktext ersetzt.
        /// </summary>
        private static string Label(string text)
        {
            // Example: "Axe [old]|x" becomes "Axe (old)/x".
            return text.Replace('[', '(').Replace(']', ')').Replace('|', '/');
        }

        private static string Esc(string text)
        {
            // Puts a backslash before each of \ * ` [ ] { } | so names and bases cannot open
            // markup or links in the body.
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if ("\\*`[]{}|".IndexOf(c) >= 0) sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Clamp(string text)
        {
            // Markup is stripped first, then long text is cut. Example: 200 plain characters keep
            // the first 137, trailing spaces are trimmed and "…" is added.
            var plain = EffectGlossary.Plain(text);
            return plain.Length > ShortLength ? plain.Substring(0, ShortLength - 3).TrimEnd() + "…" : plain;
        }

        /// <summary>
        /// Set-Effekte mit eigener Taste und deren Eintrag in ELConfig.
        /// </summary>
        private static readonly Dictionary<string, string> SetHotkeys = new Dictionary<string, string>
        {
            ["OverwhelmingLaunch"] = "OverwhelmingLaunchKey",
            ["Earthshaker"] = "EarthshakerKey",
            ["EitrInfusion"] = "EitrInfusionKey",
            ["ShieldThrow"] = "ShieldThrowKey",
            ["SpiritAnimal"] = "SpiritAnimalKey",
        };

        /// <summary>
        /// Filled separately for each locale build; only the first locale's instance is logged.
        /// </summary>
        private sealed class Counts
        {
            public int Uniques, Pieces, Sets, Failed;
        }

        /// <summary>
        /// See is created here so that the object initializers in the builders can add keys with
        /// collection-initializer syntax.
        /// </summary>
        private sealed class Entry
        {
            public string Title = "";
            public string Short = "";
            public string Body = "";
            public List<string> See = new List<string>();
        }

        private sealed class Words
        {
            internal static Words For(string locale)
            {
                var w = Texts.Load<Words>("legendary", locale);
                // Lang is replaced after loading, so the default instance on the field matters
                // only until then.
                w.Lang = EffectGlossary.Lang.For(locale);
                return w;
            }

            public EffectGlossary.Lang Lang = new EffectGlossary.Lang();

            /// <summary>
            /// Only the duration templates have defaults; every other template starts empty.
            /// </summary>
            public string Minutes = "{0} min", Seconds = "{0} s";

            /// <summary>
            /// Placeholders: UniqueIntro {0} name, {1} rarities; UniqueShort {0} rarities, {1}
            /// basis, {2} guaranteed titles; PieceIntro {0} name, {1} set link, {2} rarities;
            /// PieceShort {0} set name, {1} rarities, {2} basis; PieceRoll {0} percent.
            /// </summary>
            public string UniqueIntro = "", UniqueShort = "";
            public string PieceIntro = "", PieceShort = "", PieceRoll = "";
            /// <summary>
            /// SetShort takes {0} listed pieces, {1} rarities, {2} full set count, {3} thresholds;
            /// SetPieces takes {0} full set count.
            /// </summary>
            public string SetShort = "";
            public string SetPieces = "", SetBonuses = "";

            public string Base = "", GuaranteedLabel = "", None = "", AllTiers = "";
            /// <summary>
            /// CountFixed {0} fixed count, CountRolled {0} per-rarity list, CountAtLeast {0}
            /// guaranteed count; CountRolledPlain has no placeholder.
            /// </summary>
            public string CountLabel = "", CountFixed = "", CountRolled = "", CountRolledPlain = "", CountAtLeast = "";
            /// <summary>
            /// Rivals {0} link list, From {0} activation count, MorePieces {0} listed and {1} full
            /// count.
            /// </summary>
            public string Aura = "", Texture = "", Rivals = "", From = "", Undefined = "", MorePieces = "";
            public string Looks = "", AnyItem = "", Except = "";
            /// <summary>
            /// OnKey {0} key list, Cooldown {0} formatted duration; OwnKey {0} key name.
            /// </summary>
            public string Ability = "", OnKey = "", ByItself = "", Passive = "", Cooldown = "";
            public string OwnKey = "", NoKey = "";
            public string LookTint = "", LookWeapon = "", LookHands = "", LookArrow = "", LookAura = "", LookParticles = "";

            /// <summary>
            /// UniqueIndexShort, UniqueIndexIntro, SetIndexShort and SetIndexIntro take {0} entry
            /// count; SetIndexLine takes {0} pieces and {1} rarities.
            /// </summary>
            public string UniqueIndexTitle = "", UniqueIndexShort = "", UniqueIndexIntro = "";
            public string SetIndexTitle = "", SetIndexShort = "", SetIndexIntro = "", SetIndexLine = "";
        }
    }
}
