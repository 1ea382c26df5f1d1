/*
 * InitFromGeo fills the table Translate reads; a missing key gives the text back, and before
 * InitFromGeo, or with no file for the region, the table is empty and Language is en-US.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Windows.System.UserProfile;

namespace Papa
{
    // The app's language: one shipped table (Strings/<culture>.json) a language, picked by the device's home region.
    public static class Aapp
    {
        private static Dictionary<string, string> table = new();

        public static string Language { get; private set; } = "en-US";

        public static void InitFromGeo()
        {
            var region = GlobalizationPreferences.HomeGeographicRegion;
            // Region US matches en-US.json, since the name must end in a dash and the region, case
            // ignored; the listing's first match wins.
            var file = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Strings"), "*.json")
                .FirstOrDefault((string f) => Path.GetFileNameWithoutExtension(f).EndsWith("-" + region, StringComparison.OrdinalIgnoreCase));
            Language = file == null ? "en-US" : Path.GetFileNameWithoutExtension(file);
            table = file == null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
        }

        public static string Translate(string text) => table.TryGetValue(text, out var translated) ? translated : text;
    }
}
