// Stands in for Xamarin.Essentials.Preferences: values kept in preferences.json under the host's data folder, so
// settings survive a restart.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Values live in a JSON file under the host's folder, not in the platform's native
        /// preferences store that Xamarin.Essentials uses.
        /// </summary>
        private static string FilePath => Path.Combine(HostEnvironment.Folder("shared_prefs"), "preferences.json");

        private static Dictionary<string, string> Load()
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        private static string GetRaw(string key)
        {
            lock (_lock)
            {
                return Load().TryGetValue(key, out var value) ? value : null;
            }
        }

        private static void SetRaw(string key, string value)
        {
            lock (_lock)
            {
                var values = Load();
                values[key] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
        }

        public static string Get(string key, string defaultValue) => GetRaw(key) ?? defaultValue;

        public static bool Get(string key, bool defaultValue) =>
            bool.TryParse(GetRaw(key), out var value) ? value : defaultValue;

        public static void Set(string key, string value) => SetRaw(key, value);

        public static void Set(string key, bool value) => SetRaw(key, value.ToString(CultureInfo.InvariantCulture));
    }
}
