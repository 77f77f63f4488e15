/*
 * Builds one JSON glossary per locale that explains every EpicLoot magic effect, and registers
 * those glossaries with DeepTip. Rebuild sorts the effect definitions and calls Build once per
 * locale. Build merges several sources into one entry per effect, with title, short, body, aliases
 * and see: EpicLoot's own language table, hand-written texts, value ranges per rarity, requirement
 * fields and table flags. Names are first collected for every effect and then handed out by
 * Owners, so no name points to two effects. Rebuild unregisters the owner before it registers
 * anything, so it can run again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DeepTip;
using EpicLoot;
using UnityEngine;

namespace DeepTipEpicLoot
{
    // Erklärt jeden EpicLoot-Effekt als Kontextbegriff: Was er bewirkt, an
    // welche Ausrüstung er vergeben wird, mit welcher Seltenheit und welchem
    // Wertebereich — und welche Namensstücke zu ihm gehören.
    //
    // Werte, Forderungen und Anzeigenamen werden aus EpicLoot gelesen; fehlt
    // ein Anzeigename, steht der Effekttyp.
    internal static class EffectGlossary
    {
        /// <summary>
        /// One owner key for all locales, so Rebuild can drop every earlier registration with a
        /// single Unregister call.
        /// </summary>
        private const string Owner = "DeepTip_EpicLoot.Effekte";

        // Ersatzstücke wie "{1}" in EpicLoots Texten.
        private static readonly Regex Placeholder = new Regex(@"\{[^}]*\}");
        /// <summary>
        /// Tags matches angle-bracket markup such as rich-text tags. Spaces matches runs of
        /// whitespace that get collapsed. Brackets matches parenthesized parts, which Name removes
        /// from display names.
        /// </summary>
        private static readonly Regex Tags = new Regex(@"<[^>]+>");
        private static readonly Regex Spaces = new Regex(@"\s+");
        private static readonly Regex Brackets = new Regex(@"\([^)]*\)");

        // Zeichen, die am Rand eines Namensstücks abgeschnitten werden.
        private static readonly char[] NameTrim = new char[]
        {
            ' ', '+', '-', '%', ':', '(', ')', '[', ']', '/', ',', '.',
            '0', '1', '2', '3', '4', '5', '6', '7', '8', '9'
        };

        /// <summary>
        /// Labels and formats for one locale, filled by Texts.Load in For. Rarities is indexed
        /// Magic, Rare, Epic, Legendary, Mythic, Ancient, which matches the array order in Values
        /// and the integer casts of rarities in Requirements.
        /// </summary>
        internal sealed class Lang
        {
            public string Code = "";
            public CultureInfo Culture = CultureInfo.InvariantCulture;
            /// <summary>
            /// {0} receives the already formatted number, so with this default a range "5–10"
            /// becomes "5–10%".
            /// </summary>
            public string Percent = "{0}%";
            public string[] Rarities = new string[6];
            public string Values = "";
            public string Steps = "";
            public string Appears = "";
            public string NotOn = "";
            public string NotWith = "";
            public string OnlyWith = "";
            public string Multiple = "";
            public string NoRoll = "";
            public string Note = "";
            public string Table = "";
            public string NoAugment = "";
            public string NoDisenchant = "";
            public string NoRune = "";
            // Formate mit {0}.
            public string SkillWeapons = "{0}";
            public string OnlyRarity = "{0}";
            public Dictionary<string, string> ItemTypes = new Dictionary<string, string>();
            public Dictionary<string, string> Skills = new Dictionary<string, string>();
            /// <summary>
            /// Maps the name of a bool? requirement field to its label for true (Item1) and for
            /// false (Item2).
            /// </summary>
            public Dictionary<string, (string, string)> Flags = new Dictionary<string, (string, string)>();

            public string Pct(string number)
            {
                return string.Format(Percent, number);
            }

            /// <summary>
            /// An item type with no label is shown under its raw name, so nothing is left out of
            /// the list.
            /// </summary>
            public string ItemType(string type)
            {
                string label;
                return ItemTypes.TryGetValue(type, out label) ? label : type;
            }

            public string Skill(string skill)
            {
                string label;
                return Skills.TryGetValue(skill, out label) ? label : skill;
            }

            public string Flag(string field, bool value)
            {
                (string, string) labels;
                // With no label pair, the field name itself is shown, and " = false" is appended
                // when the value is false.
                return Flags.TryGetValue(field, out labels) ? (value ? labels.Item1 : labels.Item2)
                    : field + (value ? "" : " = false");
            }

            internal static Lang For(string locale)
            {
                return Texts.Load<Lang>("effect", locale);
            }
        }

        /// <summary>
        /// Regenerates the glossaries for all locales. Any exception is logged and not rethrown, so
        /// a failed rebuild never stops the caller.
        /// </summary>
        internal static void Rebuild()
        {
            try
            {
                // Null definitions are dropped. The ordinal sort by Type gives the same entry
                // order in every locale and on every run.
                List<MagicItemEffectDefinition> Definitionen = MagicItemEffectDefinitions.AllDefinitions.Values
                    .Where(d => d != null).OrderBy(d => d.Type, StringComparer.Ordinal).ToList();
                List<string> Locales = Texts.Locales;

                // Removes the entries from an earlier call, so each locale ends up with exactly
                // one registration under Owner.
                Api.Unregister(Owner);
                foreach (string Locale in Locales)
                {
                    Api.Register(Owner, Build(Lang.For(Locale), Definitionen,
                        Texts.EpicLoot(Locale), Texts.Effects(Locale)), Locale);
                }

                // Counts only the definitions that have a hand-written text in the first locale.
                // The count is used for the log line only.
                int Mitreferenz = Definitionen.Count(d => Texts.Effects(Locales[0]).ContainsKey(d.Type));
                Plugin.Log.LogInfo(Definitionen.Count + " EpicLoot-Effekte erklärt, davon " + Mitreferenz + " mit am Code geprüftem Text");
            }
            catch (Exception Fehler)
            {
                Plugin.Log.LogError("EpicLoot-Effekte nicht erklärt: " + Fehler);
            }
        }

        /// <summary>
        /// Lowercasing makes the key independent of how the type is capitalized: type "Foo" gives
        /// "epicloot.effect.foo". Link uses the same key for cross-references.
        /// </summary>
        internal static string Key(string type)
        {
            return "epicloot.effect." + type.ToLowerInvariant();
        }

        // EpicLoots eigene Sprachdatei aus seiner DLL.
        internal static Dictionary<string, object> EpicLootLanguage(string language)
        {
            // The resource name is built from the language name passed in. A missing resource
            // gives an empty table, so every Lookup returns null and Display falls back to the
            // effect type.
            using (Stream Quelle = typeof(MagicItemEffectDefinitions).Assembly
                .GetManifestResourceStream("EpicLoot.localizations." + language + ".json"))
            {
                if (Quelle == null)
                {
                    Plugin.Log.LogWarning("EpicLoot hat keine Sprachdatei " + language);
                    return new Dictionary<string, object>();
                }
                using (StreamReader Leser = new StreamReader(Quelle))
                {
                    return Json.Parse(Leser.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Returns one JSON object for the locale: "$locale" comes first, then one entry per
        /// definition in the order given. Titles and name candidates are computed for all types
        /// before the loop, because Link needs the titles of other effects and alias ownership
        /// needs every candidate. Both use the first definition of each type.
        /// </summary>
        private static string Build(Lang lang, List<MagicItemEffectDefinition> defs, Dictionary<string, object> epicLoot, Dictionary<string, object> texts)
        {
            // Titel und Namenskandidaten je Effekt; daraus, welcher Name welchem Effekt gehört.
            Dictionary<string, string> titles = defs.GroupBy(d => d.Type)
                .ToDictionary(g => g.Key, g => Title(Display(g.First(), epicLoot)));
            Dictionary<string, List<string>> candidates = defs.GroupBy(d => d.Type)
                .ToDictionary(g => g.Key, g => Aliases(g.First(), Display(g.First(), epicLoot), epicLoot));
            Dictionary<string, string> owners = Owners(candidates);

            // Since "$locale" is always written first, every entry can start with ",\n" and the
            // JSON stays valid.
            StringBuilder Gebaut = new StringBuilder("{\n\"$locale\": " + Json.Quote(lang.Code));
            // Lists only see-also keys that DeepTip already knows, so no entry links to a missing
            // concept.
            List<string> See = new[] { "epicloot.rarity", "epicloot.rollrange", "epicloot.stars" }
                .Where(DeepTip.Api.Has).ToList();

            foreach (MagicItemEffectDefinition def in defs)
            {
                string display = Display(def, epicLoot);
                // An entry that is not a dictionary becomes null, and Field then returns "" for
                // both the main text and the note.
                Dictionary<string, object> text = texts.TryGetValue(def.Type, out object Eintrag) ? Eintrag as Dictionary<string, object> : null;
                string main = Field(text, "text");
                string note = Field(text, "abweichung");
                // Hand-written text wins. EpicLoot's description, stripped of tags, is used only
                // when no such text exists, and it may also be empty.
                if (main.Length == 0)
                {
                    main = Plain(Lookup(epicLoot, DescriptionKey(def)) ?? "");
                }

                List<string> Stoffe = new List<string>();
                if (main.Length > 0) Stoffe.Add(main);
                if (note.Length > 0) Stoffe.Add("**" + lang.Note + "** " + note);
                // Effekte, die nur über Splitter kommen, erhalten keine Werte, Forderungen und Tabellenangaben.
                bool Splitter = ShardGlossary.IsShardOnly(def);
                if (!Splitter)
                {
                    string Werte = Values(def, display, lang);
                    if (Werte != null)
                    {
                        Stoffe.Add(Werte);
                    }
                    Stoffe.AddRange(Requirements(def, lang, titles));
                    string Tabelle = TableFlags(def, lang);
                    if (Tabelle != null)
                    {
                        Stoffe.Add(Tabelle);
                    }
                }
                // Die Zeile zu Splittern und Steinen liefert ShardGlossary.
                string Einloesung = ShardGlossary.StonesLine(def.Type, lang.Code, epicLoot, Splitter);
                if (Einloesung != null)
                {
                    Stoffe.Add(Einloesung);
                }
                // titles always holds def.Type, because it was built from the same list of
                // definitions.
                Gebaut.Append(",\n").Append(Json.Quote(Key(def.Type))).Append(": {\"title\": ").Append(Json.Quote(titles[def.Type]));
                Gebaut.Append(", \"short\": ").Append(Json.Quote(Short(main, titles[def.Type])));
                // Sections are separated by blank lines. The body is an empty string when no
                // section was produced.
                Gebaut.Append(", \"body\": ").Append(Json.Quote(string.Join("\n\n", Stoffe)));

                // Nur die Namen, die diesem Effekt gehören.
                List<string> Namen = candidates[def.Type].Where(a => owners.TryGetValue(a, out string Halter) && Halter == def.Type).ToList();
                // The "aliases" key is written only when this effect owns at least one name.
                if (Namen.Count > 0)
                {
                    Gebaut.Append(", \"aliases\": [").Append(string.Join(", ", Namen.Select(Json.Quote))).Append(']');
                }
                if (See.Count > 0)
                {
                    Gebaut.Append(", \"see\": [").Append(string.Join(", ", See.Select(Json.Quote))).Append(']');
                }
                Gebaut.Append('}');
            }

            return Gebaut.Append("\n}").ToString();
        }

        /// <summary>
        /// EpicLoot keys may start with "$". Trimming it lets "$foo" and "foo" find the same entry.
        /// A value that is not a string gives null.
        /// </summary>
        internal static string Lookup(Dictionary<string, object> table, string key)
        {
            object value;
            return table.TryGetValue(key.TrimStart('$'), out value) ? value as string : null;
        }

        // Der Schlüsselname steht in der Effekt-Definition, sofern von Hand gesetzt; gebaut werden muss er sonst selbst.
        private static string DisplayKey(MagicItemEffectDefinition def)
        {
            // When DisplayText is empty, the key is derived from the type: type "Foo" gives
            // "mod_epicloot_me_foo_display".
            return string.IsNullOrEmpty(def.DisplayText) ? "mod_epicloot_me_" + def.Type.ToLowerInvariant() + "_display"
                : def.DisplayText.TrimStart('$');
        }

        // Ohne eigenen Beschreibungsschlüssel wird er aus dem Anzeigeschlüssel gebildet: "_display" wird zu "_desc".
        private static string DescriptionKey(MagicItemEffectDefinition def)
        {
            if (!string.IsNullOrEmpty(def.Description))
            {
                return def.Description.TrimStart('$');
            }
            string Name = DisplayKey(def);
            // Example: "mod_epicloot_me_foo_display" becomes "mod_epicloot_me_foo_desc". A key
            // without the "_display" ending just gets "_desc" appended.
            return (Name.EndsWith("_display") ? Name.Substring(0, Name.Length - "_display".Length) : Name) + "_desc";
        }

        internal static string Display(MagicItemEffectDefinition def, Dictionary<string, object> table)
        {
            // Fallback order: EpicLoot's table first, then the game's localization (only when
            // DisplayText is set), and finally the raw type, so the result is never empty.
            string name = Lookup(table, DisplayKey(def));
            if (string.IsNullOrEmpty(name) && Localization.instance != null && !string.IsNullOrEmpty(def.DisplayText))
            {
                // Über die Spielübersetzung versuchen: Kennt sie den Schlüssel nicht,
                // ist das Ergebnis nur der Schlüssel mit eckigen Klammern (wird
                // nicht angenommen).
                string Geladen = Localization.instance.Localize(def.DisplayText);
                name = Geladen.StartsWith("[") ? null : Geladen;
            }
            return string.IsNullOrEmpty(name) ? def.Type : name;
        }

        internal static string Plain(string text)
        {
            // Tags are removed before whitespace is collapsed, so "<b>Fire</b>   damage" becomes
            // "Fire damage".
            return Spaces.Replace(Tags.Replace(text, ""), " ").Trim();
        }

        // Der Anzeigename aus EpicLoot, mit den "{1}"-Ersatzstücken durch "X" ersetzt.
        internal static string Title(string display)
        {
            // Example: "+{0}% Fire Damage" becomes "+X% Fire Damage".
            return Spaces.Replace(Placeholder.Replace(Plain(display), "X"), " ").Trim();
        }

        // Namenskandidaten: der feste Teil des Anzeigenamens sowie EpicLoots
        // Präfixe und Suffixe je Stufe.
        private static List<string> Aliases(MagicItemEffectDefinition def, string display, Dictionary<string, object> table)
        {
            // Add drops nulls, names shorter than four characters and case-insensitive duplicates,
            // so list holds each usable name once.
            List<string> list = new List<string>();
            Add(list, Name(display));

            string Basis = DisplayKey(def);
            // Removes "_display" so the prefix and suffix keys can be built from the same base
            // that DescriptionKey uses.
            Basis = Basis.EndsWith("_display") ? Basis.Substring(0, Basis.Length - "_display".Length) : Basis;
            // Probes tiers 1 to 9. A missing key makes Lookup return null, and Add ignores it.
            for (int Stufe = 1; Stufe <= 9; Stufe++)
            {
                Add(list, Lookup(table, Basis + "_prefix" + Stufe));
                Add(list, Lookup(table, Basis + "_suffix" + Stufe));
            }
            return list;
        }

        // Der feste Teil des Anzeigenamens: ohne Klammern, bis zum ersten Ersatzstück
        // oder Doppelpunkt; ist er leer, das längste Stück zwischen den Ersatzstücken.
        internal static string Name(string display)
        {
            // Parenthesized parts are replaced by a space. Example: for "Fire Damage: +{0}%" the
            // cut at '{' gives "Fire Damage: +", the cut at the colon gives "Fire Damage", and
            // trimming leaves it unchanged.
            string Ohne = Brackets.Replace(Plain(display), " ");
            int Platz = Ohne.IndexOf('{');
            string Feststehend = Platz >= 0 ? Ohne.Substring(0, Platz) : Ohne;
            int Doppelpunkt = Feststehend.IndexOf(':');
            if (Doppelpunkt > 0) Feststehend = Feststehend.Substring(0, Doppelpunkt);
            Feststehend = Feststehend.Trim(NameTrim);
            // Example: "+{0}% Fire Damage" gives "+" before '{', which trims to "". The split then
            // gives "+" and "% Fire Damage", and the longest trimmed piece, "Fire Damage", is
            // returned.
            return Feststehend.Length > 0 ? Feststehend : Placeholder.Split(Ohne).Select(part => part.Trim(NameTrim)).OrderByDescending(part => part.Length).FirstOrDefault() ?? "";
        }

        // Welcher Effekt einen Namen trägt: Nur eindeutige Namen; teilen sich genau ein
        // Effekt und seine LowHealth-Variante einen Namen, gehört er dem Grundeffekt.
        private static Dictionary<string, string> Owners(Dictionary<string, List<string>> candidates)
        {
            // Ignores case, matching the duplicate check in Add, so "Fire" and "fire" count as one
            // name.
            Dictionary<string, string> owner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, string> Stamm in candidates
                .SelectMany(c => c.Value.Select(alias => (alias, c.Key))).GroupBy(x => x.alias, x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The distinct effect types that offered this name.
                List<string> types = Stamm.Distinct().ToList();
                // Example: a name offered only by "Foo" and "FooLowHealth" goes to "Foo". A name
                // shared by two unrelated types, or by three or more types, gets no owner and is
                // left out of every entry.
                string Bevorzugt = types.Count == 2 ? types.FirstOrDefault(t => types.Contains(t + "LowHealth")) : null;
                if (types.Count == 1 || Bevorzugt != null)
                {
                    owner[Stamm.Key] = Bevorzugt ?? types[0];
                }
            }
            return owner;
        }

        private static void Add(List<string> aliases, string alias)
        {
            if (alias == null) return;
            string Bereinigt = Plain(alias);
            // Names of four characters or more are kept, such as "Fire". Shorter ones, such as
            // "Ice", are dropped.
            if (Bereinigt.Length >= 4 && !aliases.Contains(Bereinigt, StringComparer.OrdinalIgnoreCase)) aliases.Add(Bereinigt);
        }

        private static string Field(Dictionary<string, object> text, string name)
        {
            object value;
            // Returns the trimmed string, or "" when the text is null, the key is missing or the
            // value is not a string.
            return text != null && text.TryGetValue(name, out value) && value is string s ? s.Trim() : "";
        }

        // Die knappe Form: Bis zum ersten vollständigen Satz, höchstens 140 Zeichen.
        private static readonly Regex Markup = new Regex(@"\*\*|\[\[(?:[^\]|]+\|)?([^\]]+)\]\]");
        /// <summary>
        /// Markup matches "**" as well as "[[key|text]]" and "[[text]]". Group 1 captures the
        /// visible text and is set only for links.
        /// </summary>
        private static string Short(string main, string title)
        {
            // Die Kurzform trägt kein Markup: Fettsetzung fällt weg, Verweise behalten ihren Text.
            string Rein = Markup.Replace(main, match => match.Groups[1].Success ? match.Groups[1].Value : "");
            // The first ". " marks the end of the first sentence, and the period is kept: "Adds
            // fire. Stacks." gives "Adds fire.". A period at index 0 does not count.
            int Satz = Rein.IndexOf(". ", StringComparison.Ordinal);
            string Schnipsel = (Satz > 0 ? Rein.Substring(0, Satz + 1) : Rein).Trim();
            // An empty main text falls back to the title, so "short" is not empty as long as the
            // title is not.
            if (Schnipsel.Length == 0)
            {
                return title;
            }
            // Longer text is cut to 137 characters plus an ellipsis, giving at most 138
            // characters.
            return Schnipsel.Length > 140 ? Schnipsel.Substring(0, 137).TrimEnd() + "…" : Schnipsel;
        }

        // Was die Angaben zu Wert und Bereich je Seltenheit sagen, aus EpicLoots ValuesPerRarity.
        private static string Values(MagicItemEffectDefinition def, string display, Lang lang)
        {
            // Null tells Build to leave out the value line for effects without values.
            if (MagicItemEffectDefinitions.IsValuelessEffect(def.Type) || def.ValuesPerRarity == null)
            {
                return null;
            }

            MagicItemEffectDefinition.ValuesPerRarityDef per = def.ValuesPerRarity;
            // This order must match lang.Rarities, because the loop uses the same index for both.
            // Missing rarities are skipped.
            MagicItemEffectDefinition.ValueDef[] values = { per.Magic, per.Rare, per.Epic, per.Legendary, per.Mythic, per.Ancient };
            // Percent formatting is chosen by whether the display name contains a percent sign.
            bool percent = display.Contains("%");
            List<string> parts = new List<string>();
            float? step = null;
            bool same = true;
            for (int i = 0; i < values.Length; i++)
            {
                MagicItemEffectDefinition.ValueDef value = values[i];
                if (value == null)
                {
                    continue;
                }
                // Equal bounds are shown once: 5 to 5 gives "5", while 5 to 10 gives "5–10".
                string number = Mathf.Approximately(value.MinValue, value.MaxValue) ? Num(value.MinValue, lang)
                    : Num(value.MinValue, lang) + "–" + Num(value.MaxValue, lang);
                parts.Add(lang.Rarities[i] + " " + (percent ? lang.Pct(number) : number));
                // The step comes from the first rarity that has values. Any later rarity with a
                // different increment clears same.
                if (step == null)
                {
                    step = value.Increment;
                }
                else if (!Mathf.Approximately(step.Value, value.Increment))
                {
                    same = false;
                }
            }

            // When every rarity is null, there is no value line.
            if (parts.Count == 0)
            {
                return null;
            }

            string Out = "**" + lang.Values + "** " + string.Join(", ", parts);
            // Die Schrittweite nur, wenn sie für alle Stufen gleich, positiv und nicht 1 ist.
            if (same && step > 0f && !Mathf.Approximately(step.Value, 1f))
            {
                // Example: an increment of 0.5 on every rarity adds the Steps text with "0.5" in
                // parentheses.
                Out += " (" + string.Format(lang.Steps, Num(step.Value, lang)) + ")";
            }
            return Out + ".";
        }

        internal static string Num(float value, Lang lang)
        {
            // "0.##" keeps at most two decimals and drops trailing zeros: 2.5 gives "2.5", 0.333
            // gives "0.33", and 3 gives "3". The decimal separator comes from lang.Culture.
            return value.ToString("0.##", lang.Culture);
        }

        // Alles, was darüber entscheidet, ob der Effekt überhaupt vergeben wird,
        // in der Reihenfolge der Felder von EpicLoot.
        private static IEnumerable<string> Requirements(MagicItemEffectDefinition def, Lang lang, Dictionary<string, string> titles)
        {
            // Yields its lines lazily, in this order: no-roll, allowed, excluded, incompatible
            // effects, required effects, then the multiple note.
            MagicItemEffectRequirements req = def.Requirements;
            if (req == null)
            {
                yield break;
            }

            if (req.NoRoll)
            {
                yield return lang.NoRoll;
            }

            List<string> Erlaubt = new List<string>();
            if (req.AllowedItemTypes?.Count > 0) Erlaubt.Add(string.Join(", ", req.AllowedItemTypes.Select(lang.ItemType)));
            if (req.AllowedSkillTypes?.Count > 0) Erlaubt.Add(string.Format(lang.SkillWeapons, string.Join(", ", req.AllowedSkillTypes.Select(t => lang.Skill(t.ToString())))));
            if (req.AllowedItemNames?.Count > 0) Erlaubt.Add(string.Join(", ", req.AllowedItemNames.Select(ItemName)));
            if (req.AllowedRarities?.Count > 0) Erlaubt.Add(string.Format(lang.OnlyRarity, string.Join(", ", req.AllowedRarities.Select(r => lang.Rarities[(int)r]))));
            // Reflection picks up every public bool? field, so such requirement flags show without
            // being listed by hand. Fields that are null are skipped.
            foreach (FieldInfo field in typeof(MagicItemEffectRequirements).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.FieldType != typeof(bool?))
                {
                    continue;
                }
                object raw = field.GetValue(req);
                if (!(raw is bool wanted))
                {
                    continue;
                }
                Erlaubt.Add(lang.Flag(field.Name, wanted));
            }
            if (Erlaubt.Count > 0)
            {
                // Groups are joined with "; " because each group can itself hold a comma-separated
                // list.
                yield return "**" + lang.Appears + "** " + string.Join("; ", Erlaubt) + ".";
            }

            List<string> Ausgeschlossen = new List<string>();
            if (req.ExcludedItemTypes?.Count > 0) Ausgeschlossen.Add(string.Join(", ", req.ExcludedItemTypes.Select(lang.ItemType)));
            if (req.ExcludedSkillTypes?.Count > 0) Ausgeschlossen.Add(string.Format(lang.SkillWeapons, string.Join(", ", req.ExcludedSkillTypes.Select(t => lang.Skill(t.ToString())))));
            if (req.ExcludedItemNames?.Count > 0) Ausgeschlossen.Add(string.Join(", ", req.ExcludedItemNames.Select(ItemName)));
            if (req.ExcludedRarities?.Count > 0) Ausgeschlossen.Add(string.Format(lang.OnlyRarity, string.Join(", ", req.ExcludedRarities.Select(r => lang.Rarities[(int)r]))));
            if (Ausgeschlossen.Count > 0)
            {
                yield return "**" + lang.NotOn + "** " + string.Join("; ", Ausgeschlossen) + ".";
            }

            if (req.ExclusiveEffectTypes?.Count > 0)
            {
                // Link turns each effect type into a cross-reference to that effect's entry.
                yield return "**" + lang.NotWith + "** " + string.Join(", ", req.ExclusiveEffectTypes.Select(t => Link(t, titles))) + ".";
            }
            if (req.MustHaveEffectTypes?.Count > 0)
            {
                yield return "**" + lang.OnlyWith + "** " + string.Join(", ", req.MustHaveEffectTypes.Select(t => Link(t, titles))) + ".";
            }

            // Nicht exklusiv: Der Effekt kann mehrfach vorkommen.
            if (!req.ExclusiveSelf)
            {
                yield return lang.Multiple;
            }
        }

        private static string Link(string type, Dictionary<string, string> titles)
        {
            string title;
            // Produces "[[key|title]]", which Short later reduces to the title. A type that has no
            // entry in this glossary stays plain text.
            return titles.TryGetValue(type, out title) ? "[[" + Key(type) + "|" + title + "]]" : type;
        }

        // Der Anzeigename des Prefab-Namens, wie ihn die geladene Objektdatenbank kennt.
        internal static string ItemName(string prefab)
        {
            // Falls back to the prefab name when ObjectDB is not loaded, the prefab is unknown or
            // it has no ItemDrop. The resulting text therefore depends on when Rebuild runs.
            GameObject Prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            string name = Prefab != null ? Prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null;
            return name == null || Localization.instance == null ? prefab : Localization.instance.Localize(name);
        }

        private static string TableFlags(MagicItemEffectDefinition def, Lang lang)
        {
            List<string> Ausgeschlossen = new List<string>();
            // Collects the table operations this effect is barred from. Returns null when all of
            // them are allowed, and Build then writes no line.
            if (!def.CanBeAugmented) Ausgeschlossen.Add(lang.NoAugment);
            if (!def.CanBeDisenchanted) Ausgeschlossen.Add(lang.NoDisenchant);
            if (!def.CanBeRunified) Ausgeschlossen.Add(lang.NoRune);
            return Ausgeschlossen.Count == 0 ? null : "**" + lang.Table + "** " + string.Join(", ", Ausgeschlossen) + ".";
        }
    }
}
