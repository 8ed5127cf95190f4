namespace Busted.Service;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

// Source-generated System.Text.Json type metadata for the service's state and
// IPC payloads, with camelCase names (PropertyNamingPolicy). Default's generated
// metadata covers the pending hits and events, the device credential, the
// reporter state, the interval lists, the diary lines and the status sent to
// the UI, so none of them needs reflection to be serialized or parsed.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(List<PendingHit>))]
[JsonSerializable(typeof(DeviceCredential))]
[JsonSerializable(typeof(ReporterState))]
[JsonSerializable(typeof(List<PendingEvent>))]
[JsonSerializable(typeof(List<Busted.Core.Interval>))]
[JsonSerializable(typeof(DiaryLine))]
[JsonSerializable(typeof(ServiceStatus))]
internal sealed partial class ServiceJson : JsonSerializerContext
{
}
