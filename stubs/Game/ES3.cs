// Stand-in for Easy Save 3 (ES3): string keys per save file, each save file kept as a JSON file
// under Application.persistentDataPath, so a save lasts from run to run.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

public static class ES3
{
    static string PathOf(string file) => Path.Combine(Application.persistentDataPath, file);

    static Dictionary<string, JsonElement> Read(string file)
    {
        var p = PathOf(file);
        return File.Exists(p) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(p)) : new();
    }

    static void Write(string file, Dictionary<string, JsonElement> all)
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(PathOf(file), JsonSerializer.Serialize(all));
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static T Load<T>(string key, string filePath) =>
        Read(filePath).TryGetValue(key, out var v) ? v.Deserialize<T>() : throw new KeyNotFoundException($"Key \"{key}\" was not found in file \"{filePath}\"");

    public static void Save<T>(string key, T value, string filePath)
    {
        var all = Read(filePath);
        all[key] = JsonSerializer.SerializeToElement(value);
        Write(filePath, all);
    }

    public static void DeleteKey(string key, string filePath)
    {
        var all = Read(filePath);
        if (all.Remove(key)) Write(filePath, all);
    }
}
