using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace OpenRouterGui;

// A JSON object that keeps its members in the order they were added.
internal sealed class JsonObject : List<KeyValuePair<string, object>>
{
    /// <summary>
    /// Members are appended, so duplicate keys are kept, not replaced.
    /// </summary>
    public void Add(string key, object value) => Add(new KeyValuePair<string, object>(key, value));
}
