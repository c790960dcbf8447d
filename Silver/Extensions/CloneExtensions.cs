using Newtonsoft.Json;

namespace Silver.Extensions;

public static class CloneExtensions
{
    // A deep copy through JSON; each key of replaceMap found in the JSON text is replaced by its value.
    public static T Clone<T>(this T source, JsonSerializerSettings settings, Dictionary<string, string> replaceMap = null)
    {
        var json = JsonConvert.SerializeObject(source, typeof(T), settings);
        if (replaceMap != null)
        {
            foreach (var (from, to) in replaceMap)
            {
                json = json.Replace(JsonText(from), JsonText(to));
            }
        }

        return JsonConvert.DeserializeObject<T>(json, settings);
    }

    // The text as it appears inside a JSON string.
    private static string JsonText(string value) => JsonConvert.ToString(value)[1..^1];
}
