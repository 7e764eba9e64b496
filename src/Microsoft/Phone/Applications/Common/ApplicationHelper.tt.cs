using System;
using System.Linq;
using System.IO.IsolatedStorage;

namespace Microsoft.Phone.Applications.Common
{
    public static class ApplicationSettingHelper
    {
        /// <summary>
        /// Get a specific key from isolated setting, return default value
        /// if get an error.
        /// </summary>
        /// <typeparam name="TValue">
        /// Typically a string or bool..
        /// </typeparam>
        /// <param name="key">
        /// Setting key.
        /// </param>
        /// <param name="defaultValue">
        /// Default value for specific setting.
        /// </param>
        /// <returns>
        /// Setting retrieved.
        /// </returns>
        public static TValue TryGetValueWithDefault<TValue>(string key, TValue defaultValue)
        {
            // Also falls back to defaultValue when the stored value has a different type, instead
            // of throwing on the cast.
            TValue value = defaultValue;
            if (IsolatedStorageSettings.ApplicationSettings.Contains(key))
            {
                var valueFromSettings = IsolatedStorageSettings.ApplicationSettings[key];
                if (valueFromSettings is TValue)
                {
                    value = (TValue)valueFromSettings;
                }
            }

            return value;
        }

        public static bool AddOrUpdateValue(string key, object value)
        {
            bool valueChanged = false;
            // If the key exists
            if (IsolatedStorageSettings.ApplicationSettings.Contains(key))
            {
                // If the value has changed
                if (!object.Equals(IsolatedStorageSettings.ApplicationSettings[key], value))
                {
                    // Store the new value
                    IsolatedStorageSettings.ApplicationSettings[key] = value;
                    valueChanged = true;
                }
            }
            // Otherwise create the key.
            else
            {
                IsolatedStorageSettings.ApplicationSettings.Add(key, value);
                valueChanged = true;
            }
            return valueChanged;
        }

        public static void Save()
        {
            IsolatedStorageSettings.ApplicationSettings.Save();
        }
    }
}
