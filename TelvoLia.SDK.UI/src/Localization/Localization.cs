/*
 * Switches the UI language by loading a XAML resource dictionary stored as bytes in a
 * ResourceManager and swapping it into a merged-dictionary collection. It also picks a default
 * language from the configured list based on the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Markup;
using LanguageExt;
using static LanguageExt.Prelude;
using Language = TelvoLia.SDK.DTO.Language;
using ResourceDictionary = System.Windows.ResourceDictionary;

namespace TelvoLia.SDK.UI.Localization
{
    public static class Localization
    {
        /// <summary>
        /// This must be set before SystemLanguage is read.
        /// </summary>
        public static IList<Language> Languages { get; set; }

        public static Language SystemLanguage
        {
            get
            {
                var systemLanguage = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                // The culture's two-letter name is compared with LangId, so the culture de-AT
                // matches "de".
                var result = Languages.FirstOrDefault(a => a.LangId == systemLanguage);
                if (result == null)
                {
                    // First throws if no language is marked as the default.
                    result = Languages.First(a => a.IsDefault);
                }

                return result;
            }
        }

        public static string UILanguage { get; set; }

        /// <summary>
        /// The id is the resource name as given, so pt-BR and id-ID keep their case.
        /// Returns false when the resource is missing, is not a byte array or does not load as a
        /// LocalizationResourceDictionary.
        /// </summary>
        public static bool SwitchLanguage(
            string langId,
            System.Collections.ObjectModel.Collection<ResourceDictionary> dictionaries,
            System.Resources.ResourceManager rm)
        {
            var dictionary = LoadLocalizationDictionary(rm, langId);

            return dictionary
                .Match(dict => SwitchLanguageInternal(dictionaries, dict), () => false);
        }

        private static Option<LocalizationResourceDictionary> LoadLocalizationDictionary(ResourceManager rm, string resourceName)
        {
            // Only a byte array resource is loaded as XAML; a missing resource or any other type
            // gives None.
            return Optional(rm.GetObject(resourceName) as byte[])
                .Match(resource =>
                {
                    using var stream = new MemoryStream(resource);
                    var reader = new XamlReader();
                    // A XAML root of any other type gives None.
                    return Optional(reader.LoadAsync(stream) as LocalizationResourceDictionary);
                }, () => None);
        }

        private static bool SwitchLanguageInternal(System.Collections.ObjectModel.Collection<ResourceDictionary> dictionaries, LocalizationResourceDictionary dictionary)
        {
            try
            {
                // The matches are copied to an array before removal, because removing from the
                // collection while filtering it would break the enumeration. Every existing
                // localization dictionary is removed, and the new one is added last.
                dictionaries.Filter(dict => dict is LocalizationResourceDictionary)
                    .ToArray().Iter(dict => dictionaries.Remove(dict));

                dictionaries.Add(dictionary);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Being of this type is what marks a merged dictionary as localization, so it is replaced on
    /// the next switch.
    /// </summary>
    public class LocalizationResourceDictionary : ResourceDictionary
    {
        public string LanguageId { get; set; }

        public string Title { get; set; }

        public string NativeTitle { get; set; }
    }
}
