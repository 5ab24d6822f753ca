/*
 * Resolves the WPF string resource dictionary for the terminal's UI culture and copies its strings
 * into views. The dictionary for the current culture key is built from a pack-relative URI and
 * cached in two static fields. Repeated lookups for the same culture reuse one instance, and a
 * culture change rebuilds it. If building fails, an en-US dictionary is returned without being
 * cached. GetCultureString and SetLanguageDictionary both read through this cache.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.XPath;
using Serilog;

namespace Plugin.EvbeNor.App.Helpers
{
    public static class CultureHelper
    {
        private static string CultureStringsResPathFormat =>
            "/Plugin.EvbeNor;component/App/Wpf/Res/Strings/Strings.{0}.xaml";

        /// <summary>
        /// Starts empty so that the first call with a non-empty key builds a dictionary.
        /// </summary>
        private static string LastLangKey = string.Empty;
        private static ResourceDictionary LastResourceDictionary;

        public static string GetUICultureKey() =>
            PluginContext.Operations.GetHostTerminalSettings()?.UICulture?.ToString();

        public static ResourceDictionary GetCultureResourceDictionary()
        {
            try
            {
                var key = GetUICultureKey();
                if (LastLangKey != key)
                {
                    // For example, key ru-RU gives
                    // /Plugin.EvbeNor;component/App/Wpf/Res/Strings/Strings.ru-RU.xaml.
                    var sourceObj = new Uri(string.Format(CultureStringsResPathFormat, key), UriKind.Relative);
                    var resDict = new ResourceDictionary { Source = sourceObj };
                    LastLangKey = key;
                    LastResourceDictionary = resDict;
                    return resDict;
                }
                else
                    return LastResourceDictionary;
            }
            catch (Exception ex)
            {
                // The fallback is not stored in the cache fields, so the next call tries the
                // culture dictionary again.
                var sourceObj = new Uri(string.Format(CultureStringsResPathFormat, "en-US"), UriKind.Relative);
                return new ResourceDictionary { Source = sourceObj };
            }
        }

        public static string GetCultureUriPath()
        {
             return GetCultureResourceDictionary().Source.LocalPath;

        }

        public static string GetCultureString(string key)
        {
            try
            {
                // A key whose value is not a string gives null; only an exception yields the
                // {undefined} marker.
                return GetCultureResourceDictionary()[key] as string;
            }
            catch (Exception ex)
            {
                Log.Error(ex,"Failed get key {Key}: {ErrorMessage}", key, ex.Message);
                return "{undefined}";
            }
        }

        public static void SetLanguageDictionary(Window window) => SetLanguageDictionary(window.Resources);

        public static void SetLanguageDictionary(UserControl userControl) => SetLanguageDictionary(userControl.Resources);

        public static void SetLanguageDictionary(ResourceDictionary resourceDictionary)
        {
            if (resourceDictionary == null)
            {
                throw new ArgumentNullException(nameof(resourceDictionary));
            }
            var langResourceDict = GetCultureResourceDictionary();
            // Only merged dictionaries whose Source contains Strings. are overwritten; other
            // merged dictionaries are left alone.
            var allLocalDictionaries = resourceDictionary
                .MergedDictionaries
                .Where(item => item.Source.OriginalString.Contains("Strings."))
                .ToList();
            foreach (var langResource in allLocalDictionaries)
            {
                foreach (var key in langResourceDict.Keys)
                {
                    string localizedStringValue = null;
                    try
                    {
                        //Обработка if нужна для того чтобы пропускать ресурсы которые не существуют в текущем словаре. Как пример: Strings.ru-GA.xaml
                        localizedStringValue = langResourceDict[key] as string;
                        // Blank values are skipped, so the target keeps its existing text for that
                        // key.
                        if (!String.IsNullOrWhiteSpace(localizedStringValue)) langResource[key] = localizedStringValue;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex,"Failed to set key {Key} to localized value {Value}: {ErrorMessage}", key, localizedStringValue, ex.Message);
                    }
                }
            }
        }
    }
}
