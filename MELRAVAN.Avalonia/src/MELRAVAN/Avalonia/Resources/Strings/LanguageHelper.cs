using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;

namespace MELRAVAN.Avalonia.Resources.Strings
{
    /// <summary>
    /// Loads the host-language string resource. Locale dictionaries are
    /// merged on top of the base en.axaml.
    ///
    /// Locale file stems:
    ///   languages listed in SingleRegionLanguages -> the bare language code
    ///     ("fr-FR"->"fr", "ko-KR"->"ko", "ru-RU"->"ru", "ja-JP"->"ja");
    ///   "es" -> "es-MX" for Mexico, otherwise "es-ES";
    ///   "pt" -> "pt-PT" for Portugal, otherwise "pt-BR";
    ///   "zh" -> "zh-TW" for Taiwan, otherwise "zh-CN".
    /// Anything we do not carry a file for falls back to "en" so the UI stays in English.
    /// </summary>
    internal static class LanguageHelper
    {
        // Two-letter languages that do NOT have a regional variant -> bare language code file.
        private static readonly Dictionary<string, string> SingleRegionLanguages = new(StringComparer.Ordinal)
        {
            { "ar", "ar" }, { "ca", "ca" }, { "cs", "cs" }, { "da", "da" }, { "de", "de" },
            { "el", "el" }, { "en", "en" }, { "fr", "fr" }, { "it", "it" }, { "ja", "ja" },
            { "ko", "ko" }, { "nl", "nl" }, { "nb", "nb" }, { "pl", "pl" }, { "ru", "ru" },
            { "sv", "sv" }, { "tr", "tr" },
        };

        /// <summary>
        /// Resolves the stem from the current UI culture and merges it into the running
        /// application's resources; a no-op when no application exists yet.
        /// </summary>
        public static void LoadLanguageResource()
        {
            LoadLanguageResource(Application.Current, CultureInfo.CurrentUICulture);
        }

        /// <summary>Loads the locale dictionary for an explicitly chosen file stem.</summary>
        public static void LoadLanguageResourceByStem(string? stem)
        {
            LoadLanguageResourceByStem(Application.Current, stem);
        }

        internal static void LoadLanguageResource(Application? app, CultureInfo culture)
        {
            var stem = ResolveFileStem(culture);
            LoadLanguageResourceByStem(app, stem);
        }

        /// <summary>
        /// Only adds, never removes: calling this twice with different stems leaves both
        /// dictionaries merged, and the later one wins on shared keys. Use ApplyLocaleResource to
        /// swap.
        /// </summary>
        internal static void LoadLanguageResourceByStem(Application? app, string? stem)
        {
            if (app == null)
            {
                return;
            }

            // Null, empty or whitespace stems merge nothing, so the UI keeps whatever dictionaries
            // are already merged.
            if (string.IsNullOrWhiteSpace(stem))
            {
                return;
            }

            // en is the base dictionary; nothing to merge.
            if (string.Equals(stem, "en", StringComparison.Ordinal))
            {
                return;
            }

            // A stem with no matching .axaml file fails inside ResourceInclude; it is loaded before
            // it is merged, so the failure is logged, nothing stays merged and the base English
            // strings stay in effect.
            try
            {
                var uri = new Uri($"avares://MELRAVAN.Avalonia/Resources/Strings/{stem}.axaml");
                var include = new global::Avalonia.Markup.Xaml.Styling.ResourceInclude(uri)
                {
                    Source = uri
                };
                _ = include.Loaded;
                app.Resources.MergedDictionaries.Add(include);
            }
            catch (Exception ex)
            {
                Common.Logger.Error($"LanguageHelper: load {stem}.axaml failed", ex);
            }
        }

        /// <summary>
        /// Remove any previously-merged locale dictionary and (optionally) add a new one.
        /// </summary>
        public static void ApplyLocaleResource(string? stem)
        {
            ApplyLocaleResource(Application.Current, stem);
        }

        internal static void ApplyLocaleResource(Application? app, string? stem)
        {
            if (app == null)
            {
                return;
            }

            // Removal happens before the early return, so passing null or "en" still strips the
            // previous locale and reverts the UI to the base English dictionary.
            RemoveWhere(app.Resources.MergedDictionaries, IsSwappableLocaleDictionary);

            if (string.IsNullOrWhiteSpace(stem) || string.Equals(stem, "en", StringComparison.Ordinal))
            {
                return;
            }

            LoadLanguageResourceByStem(app, stem);
        }

        // MergedDictionaries is an IList, not a List, so RemoveAll is unavailable.
        // Manual backward-iteration removal.
        internal static void RemoveWhere<T>(IList<T> items, Func<T, bool> predicate)
        {
            // Walking from the end keeps the indices of items not yet visited stable after each
            // RemoveAt.
            for (var i = items.Count - 1; i >= 0; i--)
            {
                if (predicate(items[i]))
                {
                    items.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Only ResourceInclude entries carry a Source to test, so other merged providers are
        /// always kept.
        /// </summary>
        private static bool IsSwappableLocaleDictionary(global::Avalonia.Controls.IResourceProvider dictionary)
        {
            if (dictionary is not global::Avalonia.Markup.Xaml.Styling.ResourceInclude include)
            {
                return false;
            }
            return IsSwappableLocaleSource(include.Source?.ToString());
        }

        /// <summary>
        /// Any merged file under /Resources/Strings/ counts as a locale except en.axaml, which is
        /// the base dictionary and must survive a swap.
        /// </summary>
        internal static bool IsSwappableLocaleSource(string? source)
        {
            return !string.IsNullOrEmpty(source)
                   && source.Contains("/Resources/Strings/", StringComparison.Ordinal)
                   && !source.EndsWith("/en.axaml", StringComparison.Ordinal);
        }

        internal static string ResolveFileStem(CultureInfo culture)
        {
            // Only the two-letter language picks the table; e.g. "de-AT" resolves to "de" because
            // the region is ignored for single-region languages.
            var lang = culture.TwoLetterISOLanguageName.ToLowerInvariant();

            if (SingleRegionLanguages.TryGetValue(lang, out var single))
            {
                return single;
            }

            return GetPrefixWithRegion(lang, TryGetRegion(culture));
        }

        /// <summary>
        /// RegionInfo throws for neutral cultures such as "zh" or the invariant culture; null then
        /// selects each language's default variant.
        /// </summary>
        private static string? TryGetRegion(CultureInfo culture)
        {
            try
            {
                return new RegionInfo(culture.Name).TwoLetterISORegionName;
            }
            catch
            {
                return null;
            }
        }

        // Language codes that ship in multiple regional variants get their own file name.
        // Every other language falls back to "en".
        private static string GetPrefixWithRegion(string language, string? region)
        {
            // E.g. "es-AR" resolves to "es-ES", "pt" alone to "pt-BR", "zh-HK" to "zh-CN", and an
            // unlisted language such as "fi" to "en".
            return language switch
            {
                "es" => region switch
                {
                    "MX" => "es-MX",
                    "ES" => "es-ES",
                    _ => "es-ES"
                },
                "pt" => region switch
                {
                    "BR" => "pt-BR",
                    "PT" => "pt-PT",
                    _ => "pt-BR"
                },
                "zh" => region switch
                {
                    "CN" => "zh-CN",
                    "TW" => "zh-TW",
                    _ => "zh-CN"
                },
                _ => "en"
            };
        }
    }
}
