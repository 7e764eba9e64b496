// Stand-in for the Windows Phone 8 SDK: the app's settings. Save writes them, with their types, into the app's
// isolated store (.NET's own IsolatedStorageFile), where the next start reads them back.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static IsolatedStorageSettings s_applicationSettings;
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings => s_applicationSettings ?? (s_applicationSettings = Load());

        public object this[string key]
        {
            get { return m_values[key]; }
            set { m_values[key] = value; }
        }

        public bool Contains(string key)
        {
            return m_values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            m_values.Add(key, value);
        }

        public void Save()
        {
            var saved = new Dictionary<string, string[]>();
            foreach (KeyValuePair<string, object> pair in m_values)
            {
                // Each value is kept only as its type name and an invariant string, so it reads
                // back only when it is an enum or Convert.ChangeType can rebuild it from that
                // string, where the phone serializes whole objects.
                saved[pair.Key] = pair.Value == null ? new string[0] : new[] { pair.Value.GetType().AssemblyQualifiedName, Convert.ToString(pair.Value, CultureInfo.InvariantCulture) };
            }
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream file = store.CreateFile(FileName))
            {
                JsonSerializer.Serialize(file, saved);
            }
        }

        /// <summary>Forgets the values in memory; the next use reads them from the store, as a new start of the app does.</summary>
        internal static void Reset()
        {
            s_applicationSettings = null;
        }

        private static IsolatedStorageSettings Load()
        {
            var settings = new IsolatedStorageSettings();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName))
                {
                    return settings;
                }
                using (Stream file = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                {
                    foreach (KeyValuePair<string, string[]> pair in JsonSerializer.Deserialize<Dictionary<string, string[]>>(file))
                    {
                        object value = null;
                        if (pair.Value.Length == 2)
                        {
                            Type type = Type.GetType(pair.Value[0], true);
                            value = type.IsEnum ? Enum.Parse(type, pair.Value[1]) : Convert.ChangeType(pair.Value[1], type, CultureInfo.InvariantCulture);
                        }
                        settings.m_values[pair.Key] = value;
                    }
                }
            }
            return settings;
        }
    }
}
