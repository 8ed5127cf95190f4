using System.Text.Json.Nodes;

namespace Busted.Service;

/// <summary>What is POSTed for a body. The key travels in the apikey header.</summary>
public static class BackendAuth
{
    /// <summary>A copy of the body that also says p_count_always when visits count whoever uses the PC.</summary>
    public static JsonObject ForBody(JsonObject body, string key, bool countAlways)
    {
        var copy = (JsonObject)body.DeepClone();
        if (countAlways) copy["p_count_always"] = true;
        return copy;
    }
}
