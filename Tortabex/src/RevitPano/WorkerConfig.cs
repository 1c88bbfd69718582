using System;
using System.IO;
using System.Text.Json;

namespace RevitPano
{
    /// <summary>
    /// Where the 360 AI Pro render worker is and how the panel talks to it. Everything comes from
    /// the user's local settings file; with no file the address is empty and every worker call
    /// fails with a <see cref="WorkerException"/>.
    /// </summary>
    public static class WorkerConfig
    {
        /// <summary>The usual time a worker render takes, as told to the user.</summary>
        public const int EstimatedRenderSeconds = 60;

        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tortabex", "pano-worker.json");

        public static string WorkerUrl => (ReadLocalSettings().WorkerUrl ?? "").TrimEnd('/');

        public static string Secret => ReadLocalSettings().Secret ?? "";

        /// <summary>The settings file, or the defaults when it is missing or unreadable.</summary>
        public static LocalSettings ReadLocalSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(SettingsPath)) ?? new LocalSettings();
            }
            catch (Exception) { }
            return new LocalSettings();
        }

        public sealed class LocalSettings
        {
            public string WorkerUrl { get; set; }
            public string Secret { get; set; }
            /// <summary>False: never publish. Null: publish and open the link. True: also copy it.</summary>
            public bool? PublishPanosToCloud { get; set; }
        }
    }
}
