using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CESelectionListModel;

/// <summary>JSON and hashing conventions shared by the model files and the builder.</summary>
public static class ModelJson
{
    /// <summary>camelCase names on write, case-insensitive names on read.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>SHA-256 as lowercase hex; a string hashes as its UTF-8 bytes.</summary>
    public static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));

    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Options) ?? throw new InvalidDataException("Empty JSON file: " + path);

    public static void Write(string path, object value) =>
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Options));
}
