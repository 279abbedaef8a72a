/*
 * Loads and saves the user's application preferences as indented JSON in a per-user file and keeps
 * the most recently loaded instance in the shared Current property. Load falls back to a fresh
 * default instance when the file is missing or cannot be read. Save writes the whole object back
 * to the same file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace GalriTro
{
    public sealed class AppSettings
    {
        public bool AutoStart { get; set; }
        public bool DoNotDisturb { get; set; }
        public bool MinimizeToTray { get; set; } = true;
        public bool SoundsEnabled { get; set; } = true;
        public bool SoundLogin { get; set; } = true;
        public bool SoundMessage { get; set; } = true;
        public bool SoundBuzz { get; set; } = true;
        public bool SoundAudible { get; set; } = true;
        public int NoiseSuppression { get; set; } = 2;
        public bool ShowSpeakingIndicator { get; set; } = true;
        public bool OnlineAlerts { get; set; } = true;
        public string DefaultIMVironment { get; set; } = "space";
        public float ChatFontSize { get; set; } = 10f;
        public bool ShowTimestamps { get; set; } = true;
        public bool EmoticonsEnabled { get; set; } = true;
        public bool EnterToSend { get; set; } = true;
        public bool AllowStrangerMessages { get; set; } = true;
        public bool ShowMyStatus { get; set; } = true;
        public bool ArchiveEnabled { get; set; } = true;
        public string StatusPreset { get; set; } = "";
        public string UiMode { get; set; } = "dashboard";
        public string ThemeStyle { get; set; } = "dark_glow";

        /// <summary>
        /// The static initializer calls Load, which also assigns Current. Any later call to Load
        /// replaces the shared instance, so code holding the old reference keeps the stale values.
        /// </summary>
        public static AppSettings Current { get; private set; } = Load();

        /// <summary>
        /// Per-user path under the roaming application data folder, for example
        /// callatec\settings.json.
        /// </summary>
        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "callatec", "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
                    if (settings != null)
                    {
                        // Keys missing from the file keep their property-initializer defaults,
                        // because the deserializer builds the object through the parameterless
                        // constructor. These assignments only matter when the JSON explicitly
                        // holds null for a string.
                        settings.ThemeStyle ??= "dark_glow";
                        settings.UiMode ??= "dashboard";
                        settings.DefaultIMVironment ??= "space";
                        settings.StatusPreset ??= "";
                        Current = settings;
                        return settings;
                    }
                }
            }
            catch { }

            // Reached when the file is absent, unreadable or malformed, or when it deserializes to
            // null (a file containing just null). Every exception is swallowed, so callers always
            // get a usable object.
            Current = new AppSettings();
            return Current;
        }

        public void Save()
        {
            try
            {
                // Creates the settings folder on first save. If the folder already exists, this
                // does nothing.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Rewrites the whole file each time. Errors are swallowed here too, so the caller
                // cannot tell whether the write succeeded.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
