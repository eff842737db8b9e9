using Newtonsoft.Json;

namespace LanriNia.RulesEngine.Persistence;

internal static class RuleSetCollectionJsonSerializer
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        Formatting = Formatting.Indented,
        TypeNameHandling = TypeNameHandling.Auto,
        NullValueHandling = NullValueHandling.Include,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
    };

    public static string Serialize<TIn, TOut>(RuleSetCollection<TIn, TOut> collection)
        where TOut : IComparable<TOut>
    {
        return JsonConvert.SerializeObject(collection, Settings);
    }

    public static RuleSetCollection<TIn, TOut>? Deserialize<TIn, TOut>(string payloadJson)
        where TOut : IComparable<TOut>
    {
        return JsonConvert.DeserializeObject<RuleSetCollection<TIn, TOut>>(payloadJson, Settings);
    }
}
