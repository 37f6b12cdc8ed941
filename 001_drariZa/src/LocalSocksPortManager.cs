using System.Net;
using System.Net.Sockets;

namespace drariZa;

// The local SOCKS inbound of Xray. The health check picks a free port and remembers it,
// so the PRO SOCKS test knows where to point curl.
public static class LocalSocksPortManager
{
    public const int DefaultPort = 10808;
    private const string FileName = "local-socks-port.txt";
    private static int _selectedPort;

    public static int SelectAvailablePort(string baseDirectory, int? preferredPort)
    {
        var port = preferredPort is int preferred && IsFree(preferred) ? preferred
            : IsFree(DefaultPort) ? DefaultPort
            : AnyFreePort();
        _selectedPort = port;
        try { File.WriteAllText(Path.Combine(baseDirectory, FileName), port.ToString()); } catch { }
        return port;
    }

    public static int ReadSelectedPortOrDefault()
    {
        if (_selectedPort > 0) return _selectedPort;
        try
        {
            if (int.TryParse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, FileName)).Trim(), out var port) && port is > 0 and <= 65535)
                return port;
        }
        catch { }
        return DefaultPort;
    }

    private static bool IsFree(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static int AnyFreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
