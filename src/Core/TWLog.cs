/*
 * Thin wrappers over BepInEx and Jotunn for logging, configuration binding and English
 * localization.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;

namespace TenthWorld.Core
{
    /// <summary>Logging and configuration facades over BepInEx/Jotunn.</summary>
    public static class TWLog
    {
        internal static ManualLogSource Source;
        /// <summary>
        /// Until Source is assigned, every logging call does nothing.
        /// </summary>
        public static void Info(string msg) { Source?.LogInfo(msg); }
        public static void Warn(string msg) { Source?.LogWarning(msg); }
        public static void Error(string msg) { Source?.LogError(msg); }
        public static void Debug(string msg) { Source?.LogDebug(msg); }
    }

    public static class TWConfig
    {
        /// <summary>
        /// Must be assigned before any Bind call, because Bind uses it directly.
        /// </summary>
        internal static ConfigFile File;
        /// <summary>
        /// The synced flag becomes ConfigurationManager's IsAdminOnly marker; settings default to
        /// admin-only.
        /// </summary>
        public static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            string description, bool synced = true)
        {
            return File.Bind(section, key, defaultValue,
                new ConfigDescription(description, null,
                    new ConfigurationManagerAttributes { IsAdminOnly = synced }));
        }
        public static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            string description, AcceptableValueBase range, bool synced = true)
        {
            return File.Bind(section, key, defaultValue,
                new ConfigDescription(description, range,
                    new ConfigurationManagerAttributes { IsAdminOnly = synced }));
        }
    }

    /// <summary>Localization helpers over Jotunn.</summary>
    public static class TWLoc
    {
        public static void Add(System.Collections.Generic.Dictionary<string, string> english)
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so it needs a local variable rather than a
            // literal.
            string language = "English"; loc.AddTranslation(ref language, english);
        }
    }
}
