using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using static DeepTipEpicLoot.Bilingual;

namespace DeepTipEpicLoot;

/// <summary>Die beiden Textsprachen des Plugins, Deutsch und Englisch, mit Valheims Namen dafür.</summary>
internal static class Bilingual
{
    internal const string German = "de";
    internal const string English = "en";

    internal static string Valheim(string code) => code == German ? "German" : "English";
}

/// <summary>Ein Textfeld, das eine Sprache nie aus der englischen Datei übernimmt.</summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed class OwnAttribute : Attribute { }

/// <summary>
/// Wortlaut und Sprachen aller Glossare: die eingebetteten Textdateien je Sprache, EpicLoots
/// Sprachtabellen und die am Code geprüften Effekttexte.
/// </summary>
internal static class Texts
{
    /// <summary>Geladene Textdateien nach Ressourcenname; eine fehlende ist leer.</summary>
    private static readonly Dictionary<string, Dictionary<string, object>> files = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Dictionary<string, object>> epicLoot = new(StringComparer.Ordinal);

    /// <summary>Die Sprache, die das Spiel gerade zeigt.</summary>
    internal static string Current { get; private set; } = English;

    /// <summary>Alle gebauten Sprachen, die aktuelle zuerst.</summary>
    internal static List<string> Locales => [Current, Current == German ? English : German];

    /// <summary>Übernimmt die Spielsprache; true nur, wenn sie Current geändert hat.</summary>
    internal static bool Follow()
    {
        if (Localization.instance == null) return false;
        var locale = Normalize(Localization.instance.GetSelectedLanguage());
        if (locale == Current) return false;
        Current = locale;
        return true;
    }

    /// <summary>„de", „de-DE" und „German" sind Deutsch; alles andere Englisch.</summary>
    internal static string Normalize(string locale) =>
        locale != null && (locale.StartsWith(German, StringComparison.OrdinalIgnoreCase)
                           || locale.Equals(Valheim(German), StringComparison.OrdinalIgnoreCase)) ? German : English;

    internal static string Language(string locale) => Valheim(Normalize(locale));

    /// <summary>
    /// Ein neues T, seine öffentlichen Felder erst aus der englischen Datei, dann aus der eigenen der
    /// Sprache gefüllt; [Own]-Felder nur aus der eigenen.
    /// </summary>
    internal static T Load<T>(string name, string locale) where T : new()
    {
        var code = Normalize(locale);
        var texts = new T();
        Fill(texts, File(name + "." + English + ".json"), code == English);
        if (code != English) Fill(texts, File(name + "." + code + ".json"), true);
        typeof(T).GetField("Code")?.SetValue(texts, code);
        typeof(T).GetField("Culture")?.SetValue(texts, CultureInfo.GetCultureInfo(code));
        return texts;
    }

    /// <summary>EpicLoots Sprachtabelle der Sprache, einmal je Sprache gelesen.</summary>
    internal static Dictionary<string, object> EpicLoot(string locale)
    {
        var language = Language(locale);
        if (!epicLoot.TryGetValue(language, out var table)) epicLoot[language] = table = EffectGlossary.EpicLootLanguage(language);
        return table;
    }

    /// <summary>Die am Code geprüften Effekttexte: Effekttyp → {text, abweichung}.</summary>
    internal static Dictionary<string, object> Effects(string locale) => File("effekttexte." + Normalize(locale) + ".json");

    private static Dictionary<string, object> File(string resource)
    {
        if (files.TryGetValue(resource, out var file)) return file;
        var text = Concepts.Resource(resource);
        if (text == null) Plugin.Log.LogWarning(resource + " fehlt in der DLL");
        return files[resource] = text == null ? new Dictionary<string, object>() : Json.Parse(text);
    }

    private static void Fill(object target, Dictionary<string, object> file, bool own)
    {
        foreach (var field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!file.TryGetValue(field.Name, out var value) || (!own && field.IsDefined(typeof(OwnAttribute)))) continue;
            if (field.FieldType == typeof(string)) field.SetValue(target, value as string);
            else if (field.FieldType == typeof(string[])) field.SetValue(target, ((List<object>)value).Cast<string>().ToArray());
            // Wörterbücher, auch schreibgeschützte, werden ergänzt; ein Paar steht als Liste zweier Texte.
            else if (field.GetValue(target) is IDictionary dictionary)
                foreach (var (key, item) in (Dictionary<string, object>)value)
                    dictionary[key] = item is List<object> pair ? ((string)pair[0], (string)pair[1]) : item;
        }
    }
}
