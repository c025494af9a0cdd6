/*
 * Reads the executable's appSettings into a case-insensitive dictionary the first time any lookup
 * runs, then answers typed lookups from that cache. TryGetValue finds the raw string and hands it
 * to TryParseSetting, which converts it only to int, uint, bool, string or double.
 * GetValueOrDefault falls back to the caller's default when the key is missing or the text does
 * not parse; for example, "yes" read as bool gives the default, because only "true" or "false" in
 * any letter case parse.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    public class AppConfigSettingsProvider : IAppConfigSettingsProvider
    {
        private readonly Lazy<Dictionary<string, string>> unparsedSettings;

        public AppConfigSettingsProvider ( )
        {
            unparsedSettings = new Lazy<Dictionary<string, string>>(GetValuesFromConfig);
        }

        /// <summary>
        /// The type argument plays no part; only whether the key exists is checked.
        /// </summary>
        public bool ContainsKey<T>(string key)
        {
            return unparsedSettings.Value.ContainsKey(key);
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            return TryGetValue(key, out T value) ? value : defaultValue;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            if (!unparsedSettings.Value.ContainsKey(key))
            {
                value = default(T);
                return false;
            }
            return TryParseSetting(unparsedSettings.Value[key], out value);
        }

        /// <summary>
        /// Subclasses can override this to supply settings from somewhere other than the exe
        /// config.
        /// </summary>
        protected virtual Dictionary<string, string> GetValuesFromConfig()
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            KeyValueConfigurationCollection settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;

            //Getting keys as well as app settings
            foreach (System.Configuration.KeyValueConfigurationElement element in settings)
            {
                // Add throws ArgumentException if two keys are equal ignoring case; through the
                // Lazy, that exception comes out of the first lookup and is thrown again on later
                // ones.
                dict.Add(element.Key, element.Value);
            }
            return dict;
        }

        private bool TryParseSetting<T>(string valueAsString, out T value)
        {
            // AppSettings only deals with string values.
            value = default(T);

            Type valueType = typeof(T);

            // Numbers are parsed with the current culture's format.
            if (valueType == typeof(int))
            {
                if (int.TryParse(valueAsString, out int intValue))
                {
                    value = (T)(object)intValue;
                    return true;
                }
            }
            else if (valueType == typeof(uint))
            {
                if (uint.TryParse(valueAsString, out uint uintValue))
                {
                    value = (T)(object)uintValue;
                    return true;
                }
            }
            else if (valueType == typeof(bool))
            {
                if (bool.TryParse(valueAsString, out bool boolValue))
                {
                    value = (T)(object)boolValue;
                    return true;
                }
            }
            else if (valueType == typeof(string))
            {
                value = (T)(object)valueAsString;
                return true;
            }
            else if (valueType == typeof(double))
            {
                if (double.TryParse(valueAsString, out double doubleValue))
                {
                    value = (T)(object)doubleValue;
                    return true;
                }
            }

            // Reached for any other type, such as long, and for text that fails to parse; value
            // stays default(T).
            return false;
        }
    }
}
