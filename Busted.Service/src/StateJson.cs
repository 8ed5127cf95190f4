using static Busted.Service.NetworkGuard;
using System.Text.Json.Serialization;

namespace Busted.Service
{
    [JsonSerializable(typeof(SavedState))]
    internal sealed partial class StateJson : JsonSerializerContext
    {
    }
}
