using System.Globalization;
using System.Text.Json;

namespace Beltatra.Domain.Localization;

/// <summary>The interface's English lines, from the strings file shipped inside this library.</summary>
public static class UiText
{
    private static readonly Dictionary<string, string> Lines = Load();

    /// <summary>The line for a key, each {name} in it replaced by its value; a key with no line answers the key itself.</summary>
    public static string Get(string key, params (string, object)[] values)
    {
        var line = Lines.GetValueOrDefault(key, key);
        foreach (var (name, value) in values)
        {
            line = line.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }
        return line;
    }

    private static Dictionary<string, string> Load()
    {
        using var stream = typeof(UiText).Assembly.GetManifestResourceStream("Beltatra.Domain.Localization.en.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
