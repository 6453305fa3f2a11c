// Stand-in for Easy Save 3 (ES3): values by key per save file, kept as JSON in a file under
// Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

public static class ES3
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json, Options) : defaultValue;

    public static void Save<T>(string key, T value, string filePath)
    {
        var values = Read(filePath);
        values[key] = JsonSerializer.Serialize(value, Options);
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(Path.Combine(Application.persistentDataPath, filePath), JsonSerializer.Serialize(values));
    }

    private static Dictionary<string, string> Read(string filePath)
    {
        var path = Path.Combine(Application.persistentDataPath, filePath);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
            : new Dictionary<string, string>();
    }
}
