/*
 * Wraps System.Text.Json behind one shared options object, so each call here parses and writes
 * with the same lenient settings. The Try methods swallow parse failures and return a caller's
 * default. FixPossibleNullGuids patches raw JSON text before parsing, so keys ending in Guid that
 * hold null or an empty string can bind to a Guid.
 */
using System.Text.Json;

namespace Telreria;

public class JSON
{
    /// <summary>
    /// Null naming policies keep property and dictionary key names as declared, and IgnoreCycles
    /// writes null where an object would repeat. System.Text.Json locks an options instance after
    /// first use, so changing it later throws.
    /// </summary>
    public static JsonSerializerOptions DefaultJSONOptions = new JsonSerializerOptions
    {
        AllowTrailingCommas = true,
        IncludeFields = true, 
        PropertyNameCaseInsensitive = true,
        DictionaryKeyPolicy = null,
        PropertyNamingPolicy = null,
        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
    };

	public static T TryDeserialize<T>(string input, T defaultValue)
	{
        try
        {
			var rv = Deserialize<T>(input);
			// A JSON null literal deserializes to null, which also falls back to defaultValue.
			return rv != null ? rv : defaultValue;

		}
        catch (Exception)
        {
            return defaultValue;
		}
	}

	/// <summary>
	/// The deserialized value, or default (null for classes) when the input does not deserialize.
	/// </summary>
	public static T? TryDeserialize<T>(string input)
	{
		return TryDeserialize<T?>(input, default);
	}

    public static T? Deserialize<T>(string input)
    {
        return JsonSerializer.Deserialize<T>(input, DefaultJSONOptions);
    }

    public static void SetDefaultJsonOptions(JsonSerializerOptions opts)
    {
        // Copies five settings onto another options object; ReferenceHandler is not copied.
        opts.AllowTrailingCommas = DefaultJSONOptions.AllowTrailingCommas;
        opts.IncludeFields = DefaultJSONOptions.IncludeFields;
        opts.PropertyNameCaseInsensitive = DefaultJSONOptions.PropertyNameCaseInsensitive;
        opts.DictionaryKeyPolicy = DefaultJSONOptions.DictionaryKeyPolicy;
        opts.PropertyNamingPolicy = DefaultJSONOptions.PropertyNamingPolicy;
    }

    public static string? Serialize<T>(T input)
    {
        return JsonSerializer.Serialize(input, DefaultJSONOptions);
    }
    public static void Serialize<T>(StreamWriter sw, T input)
    {
        // Writes UTF-8 bytes straight to the writer's underlying stream, not through the
        // StreamWriter itself.
        JsonSerializer.Serialize(sw.BaseStream, input, typeof(T), DefaultJSONOptions);
    }
    public static string? SerializePretty<T>(T input)
    {
        // Works on a copy, so WriteIndented does not alter the shared options.
        var roptions = new JsonSerializerOptions(DefaultJSONOptions);
        roptions.WriteIndented = true;
        return JsonSerializer.Serialize(input, roptions);
    }

	public static string FixPossibleNullGuids(string json)
	{
        // Swaps a null or empty value on any key ending in Guid for Guid.Empty. It matches only
        // the exact text, with no space after the colon and a comma following, so an object's last
        // property is left unchanged.
        return json
            .Replace("Guid\":null,", $"Guid\":\"{Guid.Empty}\",")
            .Replace("Guid\":\"\",", $"Guid\":\"{Guid.Empty}\",");
	}
}
