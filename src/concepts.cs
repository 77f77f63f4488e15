using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DeepTip;

namespace DeepTipEpicLoot
{
    // Erweitert die Kontextbegriffe um die von EpicLoot gemachten Begriffe.
    internal static class Concepts
    {
        private const string Owner = "DeepTip_EpicLoot.Begriffe";
        private const string Prefix = "DeepTipEpicLoot.begriffe.";

        // Je Sprache wird die eingebettete Begriffsdatei registriert.
        internal static void Register()
        {
            // Resource names have the form "DeepTipEpicLoot.begriffe.<language>.json"; the
            // language code is the part between prefix and ".json", so
            // "DeepTipEpicLoot.begriffe.de.json" gives "de". Ordinal sorting keeps the
            // registration order stable.
            Assembly Anwendung = Assembly.GetExecutingAssembly();
            var Vorhanden = Anwendung.GetManifestResourceNames()
                .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)
                         && n.EndsWith(".json", StringComparison.Ordinal))
                .Select(n => n.Substring(Prefix.Length, n.Length - Prefix.Length - ".json".Length))
                .OrderBy(l => l, StringComparer.Ordinal)
                .ToList();

            // Jede erwartete Sprache muss in der DLL liegen; fehlt eine, meldet es das Log.
            foreach (string Fehlt in new[] { "de", "en" }.Where(l => !Vorhanden.Contains(l)))
            {
                // A missing language only warns, and the languages that are present still
                // register.
                Plugin.Log.LogWarning("begriffe." + Fehlt + ".json fehlt in der DLL");
            }

            foreach (string Sprache in Vorhanden)
            {
                // Resource adds "DeepTipEpicLoot." again, so this rebuilds the same resource name
                // found above.
                string Text = Resource("begriffe." + Sprache + ".json");
                if (Text != null)
                {
                    Api.Register(Owner, Text, Sprache);
                }
            }
        }

        // Der durch die DLL gelieferte Erklärungstext. Kommt aus der DLL, nicht
        // aus dem Sprachpaket: Der Begriff ist Code, seine Texte ebenfalls.
        internal static string Resource(string Datei)
        {
            using (Stream Quelle = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("DeepTipEpicLoot." + Datei))
            {
                // A missing resource gives null instead of throwing, and callers must check for
                // it.
                if (Quelle == null)
                {
                    return null;
                }

                using (StreamReader Leser = new StreamReader(Quelle))
                {
                    return Leser.ReadToEnd();
                }
            }
        }
    }
}
