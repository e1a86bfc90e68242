/*
 * Registers each embedded resource whose name starts with the translations prefix and ends in
 * .json with Jotunn's localization. The part of the name between the prefix and the extension is
 * used as the language, and the file's whole text is passed as the JSON.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Managers;

namespace BondedCompanion.Core;

/// <summary>
/// Registers every translation file embedded in the plugin with Jotunn. A file's name (en.json,
/// de.json, ...) is its language.
/// </summary>
internal static class Translations
{
    private const string TranslationResourcePrefix = "BondedCompanion.Translations.";

    public static void Load()
    {
        var localization = LocalizationManager.Instance.GetLocalization();
        Assembly assembly = Assembly.GetExecutingAssembly();

        foreach (string resourceName in assembly.GetManifestResourceNames())
        {
            if (!(resourceName.StartsWith(TranslationResourcePrefix, StringComparison.Ordinal)
                  && resourceName.EndsWith(".json", StringComparison.Ordinal)))
            {
                continue;
            }

            // For example, "BondedCompanion.Translations.de.json" gives "de".
            string language = resourceName.Substring(
                TranslationResourcePrefix.Length,
                resourceName.Length - TranslationResourcePrefix.Length - ".json".Length);

            using var stream = assembly.GetManifestResourceStream(resourceName);
            using var reader = new StreamReader(stream);
            // Called once per matching resource, so each language file is added separately.
            localization.AddJsonFile(language, reader.ReadToEnd());
        }
    }
}
