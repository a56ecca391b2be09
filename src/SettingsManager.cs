/*
 * Stores AppSettings as indented JSON in config.json, in a folder under the user's roaming
 * application data directory. Load keeps the current defaults when the file is missing or
 * deserializes to null, and replaces them with fresh defaults on any read or parse error. Save
 * creates the folder first and discards every exception, so a failed write leaves the settings
 * only in memory.
 */
using System;
using System.IO;
using System.Text.Json;

internal static class SettingsManager
{
    private static readonly string _folder =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "velbeRo");

    private static readonly string _path =
        Path.Combine(_folder, "config.json");

    public static AppSettings CurrentAppSettings { get; private set; } = new AppSettings();

    public static void Load()
    {
        try
        {
            if (!File.Exists(_path))
                return;

            string json = File.ReadAllText(_path);
            var data = JsonSerializer.Deserialize<AppSettings>(json);

            // Deserialize returns null when the file contains the JSON literal null.
            if (data != null)
                CurrentAppSettings = data;
        }
        catch
        {
            CurrentAppSettings = new AppSettings();
        }
    }

    public static void Save()
    {
        try
        {
            // This creates the folder on first save and does nothing if the folder already exists.
            Directory.CreateDirectory(_folder);

            string json = JsonSerializer.Serialize(
                CurrentAppSettings,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });

            File.WriteAllText(_path, json);
        }
        catch
        {
        }
    }
}
