using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaNor.Utilities;

/// <summary>
/// Shared JSON options and serialize/deserialize helpers that never throw.
/// </summary>
public static class JsonConfig
{
    /// <summary>
    /// A shared instance. System.Text.Json makes options read-only after first use, so callers must
    /// not change them.
    /// </summary>
    public static JsonSerializerOptions DefaultOptions { get; } = CreateOptions(indented: true);

    /// <summary>
    /// Same settings as DefaultOptions except for indentation.
    /// </summary>
    private static readonly JsonSerializerOptions CompactOptions = CreateOptions(indented: false);

    /// <summary>Returns null when the value cannot be serialized.</summary>
    public static string? SafeSerialize<T>(T value, bool indented = true)
    {
        try
        {
            return JsonSerializer.Serialize(value, indented ? DefaultOptions : CompactOptions);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, $"JsonConfig.SafeSerialize<{typeof(T).Name}>");
            return null;
        }
    }

    /// <summary>Returns null on empty or malformed JSON.</summary>
    public static T? SafeDeserialize<T>(string json)
    {
        try
        {
            // Blank input returns default without logging. For a value type that is its default
            // value, e.g. 0, not null.
            return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, DefaultOptions);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, $"JsonConfig.SafeDeserialize<{typeof(T).Name}>");
            return default;
        }
    }

    /// <summary>
    /// Names are read case-insensitively, and enums are written as their names rather than numbers.
    /// </summary>
    private static JsonSerializerOptions CreateOptions(bool indented) => new()
    {
        WriteIndented = indented,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
