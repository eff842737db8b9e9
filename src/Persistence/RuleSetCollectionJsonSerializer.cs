/*
 * Turns rule collections into JSON and back with one shared settings object, so stored payloads
 * are written and read with the same type-name handling, formatting and binder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LanriNia.RulesEngine.Persistence;

internal static class RuleSetCollectionJsonSerializer
{
    /// <summary>
    /// TypeNameHandling.Auto writes a $type name only where an object's runtime type differs from
    /// its declared type, and the binder decides which of those names resolve on read.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new()
    {
        Formatting = Formatting.Indented,
        TypeNameHandling = TypeNameHandling.Auto,
        SerializationBinder = new RulesEngineTypesBinder(),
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
        // Returns null when the payload is the JSON literal null.
        return JsonConvert.DeserializeObject<RuleSetCollection<TIn, TOut>>(payloadJson, Settings);
    }

    // Embedded type names may only name this library's own types, such as RuleDateRange.
    private sealed class RulesEngineTypesBinder : DefaultSerializationBinder
    {
        /// <summary>
        /// A name from any other assembly throws, so Deserialize can throw
        /// JsonSerializationException for such a payload rather than return null.
        /// </summary>
        public override Type BindToType(string? assemblyName, string typeName) =>
            assemblyName == typeof(RulesEngineTypesBinder).Assembly.GetName().Name
                ? base.BindToType(assemblyName, typeName)
                : throw new JsonSerializationException($"Type '{typeName}' is not allowed in a rule set collection.");
    }
}
