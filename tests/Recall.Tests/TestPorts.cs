using System.Net;
using System.Net.Sockets;
using Xunit;

// Many tests point process-wide environment (ZALVEMEX_DATA_DIR, ZALVEMEX_RELAY, XDG_DATA_HOME) at
// their own folders: the classes run one at a time so none sees another's setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Recall.Tests;

static class TestPorts
{
    /// <summary>A port nothing listens on right now, for an in-process stand-in server.</summary>
    public static int Free()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

/// <summary>Tests that point process-wide environment (ZALVEMEX_DATA_DIR, ZALVEMEX_RELAY) at their own
/// folders and servers run one class at a time.</summary>
[CollectionDefinition("process-env", DisableParallelization = true)]
public class ProcessEnvCollection { }
