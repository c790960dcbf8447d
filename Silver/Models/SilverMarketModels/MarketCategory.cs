using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Silver.Models.SilverMarketModels;

// A category of the Silver Market, as its JSON API sends it. The services read no field of it; the fields are kept as sent,
// so that one read from the Market and sent back loses nothing.
public class MarketCategory
{
    [JsonExtensionData]
    public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
}
