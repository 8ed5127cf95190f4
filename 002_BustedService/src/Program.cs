using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using Busted.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Win32;

namespace Busted.Service;

/// <summary>The decision logic, independent of the listeners and the OS plumbing.</summary>
public interface IEngineHost
{
    int ListCount { get; }
    /// <summary>
    /// overTcp says whether the query came in over TCP rather than UDP. The answer is left to the
    /// implementation.
    /// </summary>
    EngineResult Decide(byte[] query, bool overTcp);
}
