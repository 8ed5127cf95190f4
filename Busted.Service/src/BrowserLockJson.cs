using System.Text.Json.Serialization;

namespace Busted.Service
{
    [JsonSerializable(typeof(BrowserLockSaved))]
    internal sealed partial class BrowserLockJson : JsonSerializerContext
    {
    }
}
