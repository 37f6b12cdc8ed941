/*
 * Opens a TCP connection to a loopback endpoint for the bridge and hands it over once.
 * BeginConnect starts a ConnectAttempt whose Completion task stands for the connect. A lock guards
 * the client, the finished connection and the aborted and taken flags, so Abort, DisposeAsync and
 * the connect continuation never both own the socket. On success the client moves into a
 * WindowsRdpLoopbackConnection, which the caller takes with TakeConnection after Completion
 * succeeds; anything not taken is torn down by Abort or DisposeAsync.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
namespace drariZa
{
  /// <summary>Pinned-loopback TCP connector; the connected socket stays tracked until TakeConnection.</summary>
  public sealed class WindowsRdpLoopbackTcpConnector : IWindowsRdpLoopbackConnector
  {
    public IWindowsRdpLoopbackConnectAttempt BeginConnect(WindowsRdpLoopbackEndpoint endpoint, CancellationToken cancellationToken)
    {
      return new ConnectAttempt(endpoint, cancellationToken);
    }

    private sealed class ConnectAttempt : IWindowsRdpLoopbackConnectAttempt, IAsyncDisposable
    {
      private readonly object sync = new object();
      private TcpClient? client;
      private WindowsRdpLoopbackConnection? connection;
      private bool aborted;
      private bool taken;
      private int disposed;
      internal ConnectAttempt(WindowsRdpLoopbackEndpoint endpoint, CancellationToken cancellationToken)
      {
        // Non-loopback or null addresses throw synchronously from BeginConnect, before any socket
        // is created.
        if (endpoint.Address == null || !System.Net.IPAddress.IsLoopback(endpoint.Address))
        {
          throw new ArgumentException("rdp_bridge_loopback_endpoint_invalid", nameof(endpoint));
        }
        // Created before ConnectCoreAsync starts, because that method reads the client under the
        // lock and treats null as already aborted.
        client = new TcpClient(endpoint.Address.AddressFamily);
        Completion = ConnectCoreAsync(endpoint, cancellationToken);
      }
      public Task Completion { get; }
      public WindowsRdpLoopbackConnection TakeConnection()
      {
        lock (sync)
        {
          // One-shot: after a take the field is null, so later Abort or DisposeAsync calls leave
          // the caller's connection alone.
          if (!Completion.IsCompletedSuccessfully || aborted || taken || connection == null)
          {
            throw new InvalidOperationException("rdp_bridge_connection_unavailable");
          }
          taken = true;
          WindowsRdpLoopbackConnection owned = connection;
          connection = null;
          return owned;
        }
      }
      public void Abort()
      {
        TcpClient? pending;
        WindowsRdpLoopbackConnection? owned;
        lock (sync)
        {
          // Repeated calls do nothing; the client is disposed outside the lock, and a connection
          // not yet taken is aborted.
          if (aborted) return;
          aborted = true;
          pending = client;
          client = null;
          owned = connection;
        }
        try { pending?.Dispose(); } catch { }
        owned?.Abort();
      }
      public async ValueTask DisposeAsync()
      {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        Abort();
        // Waits up to five seconds for the connect to settle; if it does not, disposal fails
        // instead of racing ConnectCoreAsync for the socket.
        if (!await WindowsRdpBridgeContract.ObserveWithinAsync(Completion, TimeSpan.FromSeconds(5)))
        {
          throw new IOException("rdp_bridge_connect_cleanup_failed");
        }
        WindowsRdpLoopbackConnection? owned;
        TcpClient? pending;
        lock (sync)
        {
          owned = connection;
          connection = null;
          pending = client;
          client = null;
        }
        Exception? close = null;
        // A failure disposing the client is held until the connection has also been disposed, then
        // rethrown.
        try { pending?.Dispose(); } catch (Exception exception) { close = exception; }
        if (owned != null) await owned.DisposeAsync();
        if (close != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(close).Throw();
      }
      private async Task ConnectCoreAsync(WindowsRdpLoopbackEndpoint endpoint, CancellationToken cancellationToken)
      {
        TcpClient? pending;
        lock (sync)
        {
          pending = client ?? throw new OperationCanceledException("rdp_bridge_connect_aborted");
        }
        await pending.ConnectAsync(endpoint.Address!, endpoint.Port, cancellationToken);
        lock (sync)
        {
          // If Abort ran or the client was replaced during the connect, the socket is not
          // published and Completion ends cancelled.
          if (aborted || !ReferenceEquals(client, pending))
          {
            throw new OperationCanceledException("rdp_bridge_connect_aborted");
          }
          connection = WindowsRdpLoopbackTcpConnector.Own(pending);
          // Clearing client moves the socket into the connection, so Abort then ends it through
          // the connection instead of disposing it directly.
          client = null;
        }
      }
    }
    private static WindowsRdpLoopbackConnection Own(TcpClient client)
    {
      return new WindowsRdpLoopbackConnection(
        client.GetStream(),
        token => WindowsRdpBridgeContract.BeginSynchronousHalfClose(() => ShutdownSend(client), token),
        client.Dispose,
        () => { client.Dispose(); return ValueTask.CompletedTask; });
    }
    private static void ShutdownSend(TcpClient client)
    {
      // Socket errors and an already disposed client are ignored, so a half-close on a torn-down
      // socket does nothing.
      try
      {
        client.Client.Shutdown(SocketShutdown.Send);
      }
      catch (SocketException)
      {
      }
      catch (ObjectDisposedException)
      {
      }
    }
  }
}
