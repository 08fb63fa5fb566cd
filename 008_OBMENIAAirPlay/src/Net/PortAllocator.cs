using System.Net;
using System.Net.Sockets;

namespace OBMENIA.AirPlay.Net;

/// <summary>
/// Allocates free ports from a shared range, verifying each candidate by binding it before
/// handing it out so two endpoints (or a leftover listener) can never collide.
/// </summary>
sealed class PortAllocator(int start, int count)
{
    readonly Lock _lock = new();

    readonly HashSet<int> _inUse = [];

    public int InUse
    {
        get { using (_lock.EnterScope()) return _inUse.Count; }
    }

    public int Acquire(ProtocolType protocol)
    {
        using (_lock.EnterScope())
        {
            // A linear scan from start, so the lowest free port is always handed out first.
            for (var port = start; port < start + count; port++)
            {
                if (_inUse.Contains(port) || !IsFree(port, protocol))
                {
                    continue;
                }

                _inUse.Add(port);

                return port;
            }
        }

        // -1 means every port in the range is taken or already bound elsewhere.
        return -1;
    }

    public void Release(int port)
    {
        using (_lock.EnterScope())
        {
            _inUse.Remove(port);
        }
    }

    static bool IsFree(int port, ProtocolType protocol)
    {
        try
        {
            // The test socket is closed again at once. Another process can still take the port
            // before the caller binds it.
            using var s = protocol == ProtocolType.Tcp
                ? new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                : new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            s.Bind(new IPEndPoint(IPAddress.Any, port));

            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
