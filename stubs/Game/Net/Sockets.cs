// Stand-in for the game's network sockets: ISocket, an in-memory pair, TCP on 127.0.0.1, ZPlayFabSocket.
// ZRpc sends framed packages over an ISocket. The in-memory pair serves tests, the TCP socket and
// listener on 127.0.0.1 the host example; ZPlayFabSocket (a platform relay socket) wraps another
// socket and keeps its connection state. The remote end's host name (its account id, which the
// server's admin and ban lists hold) is learnt from the connection itself: given when an in-memory
// pair is made, and sent as the first frame of a TCP connection.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public partial interface ISocket : IDisposable
{
    bool IsConnected();
    /// <summary>Sends every byte of <paramref name="pkg"/> as one frame.</summary>
    void Send(ZPackage pkg);
    /// <summary>The next received frame, or null when none is waiting.</summary>
    ZPackage Recv();
    /// <summary>The remote end's host name (its account id).</summary>
    string GetHostName();
    void Close();
}

/// <summary>One end of an in-memory connection; frames are copied into the other end's queue.</summary>
public sealed partial class LoopbackSocket : ISocket
{
    private readonly ConcurrentQueue<byte[]> m_inbox = new ConcurrentQueue<byte[]>();
    private readonly string m_remoteHostName;
    private LoopbackSocket m_other;
    private volatile bool m_connected = true;

    private LoopbackSocket(string remoteHostName) { m_remoteHostName = remoteHostName ?? ""; }

    /// <summary>A connected pair: the client's end, and the server's end (whose host name is <paramref name="clientHostName"/>).</summary>
    public static (LoopbackSocket client, LoopbackSocket server) CreatePair(string clientHostName, string serverHostName = "server")
    {
        var client = new LoopbackSocket(serverHostName);
        var server = new LoopbackSocket(clientHostName);
        client.m_other = server; server.m_other = client;
        return (client, server);
    }

    public bool IsConnected() => m_connected;
    public void Send(ZPackage pkg)
    {
        if (!m_connected || pkg == null) return;
        m_other.m_inbox.Enqueue(pkg.GetArray());
    }
    public ZPackage Recv() => m_inbox.TryDequeue(out byte[] data) ? new ZPackage(data) : null;
    public string GetHostName() => m_remoteHostName;
    public void Close() { m_connected = false; if (m_other != null) m_other.m_connected = false; }
    public void Dispose() => Close();
}

/// <summary>A TCP connection on 127.0.0.1; each frame is an int length and the bytes.</summary>
public sealed partial class TcpLoopbackSocket : ISocket
{
    private const int MaxFrame = 64 * 1024 * 1024;
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_inbox = new ConcurrentQueue<byte[]>();
    private readonly object m_sendLock = new object();
    private volatile string m_remoteHostName;
    private volatile bool m_connected = true;

    private TcpLoopbackSocket(TcpClient client, string remoteHostName)
    {
        m_client = client; m_remoteHostName = remoteHostName;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "TcpLoopbackSocket" }.Start();
    }

    /// <summary>Connects to 127.0.0.1:<paramref name="port"/>, announcing <paramref name="hostName"/> as this end's host name.</summary>
    public static TcpLoopbackSocket Connect(int port, string hostName)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var socket = new TcpLoopbackSocket(client, "127.0.0.1:" + port);
        var hello = new ZPackage(); hello.Write(hostName ?? "");
        socket.Send(hello);
        return socket;
    }

    internal static TcpLoopbackSocket Accepted(TcpClient client) => new TcpLoopbackSocket(client, null);

    private void ReadLoop()
    {
        var header = new byte[4];
        try
        {
            while (m_connected)
            {
                ReadExactly(header);
                int length = BitConverter.ToInt32(header, 0);
                if (length < 0 || length > MaxFrame) throw new InvalidDataException("Invalid frame length.");
                var data = new byte[length];
                ReadExactly(data);
                // The first frame that reaches an accepted socket names the remote end.
                if (m_remoteHostName == null) { m_remoteHostName = new ZPackage(data).ReadString(); continue; }
                m_inbox.Enqueue(data);
            }
        }
        catch (Exception) { }
        m_connected = false;
    }

    private void ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = m_stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) throw new EndOfStreamException();
            read += n;
        }
    }

    public bool IsConnected() => m_connected;

    public void Send(ZPackage pkg)
    {
        if (!m_connected || pkg == null) return;
        byte[] data = pkg.GetArray();
        try
        {
            lock (m_sendLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception) { Close(); }
    }

    /// <summary>Frames only count once the remote end has named itself.</summary>
    public ZPackage Recv() => m_inbox.TryDequeue(out byte[] data) ? new ZPackage(data) : null;
    public string GetHostName() => m_remoteHostName ?? "";
    public void Close()
    {
        m_connected = false;
        try { m_client.Close(); } catch (Exception) { }
    }
    public void Dispose() => Close();
}

/// <summary>Listens on 127.0.0.1 and hands out accepted connections without blocking.</summary>
public sealed partial class TcpLoopbackListener : IDisposable
{
    private readonly TcpListener m_listener;

    /// <summary>Port 0 picks a free port (see <see cref="Port"/>).</summary>
    public TcpLoopbackListener(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
    }

    public int Port { get; }

    public ISocket Accept() => m_listener.Pending() ? TcpLoopbackSocket.Accepted(m_listener.AcceptTcpClient()) : null;

    public void Dispose() { try { m_listener.Stop(); } catch (Exception) { } }
}

/// <summary>A platform relay socket: it carries frames over an inner socket and tracks its state.</summary>
public sealed partial class ZPlayFabSocket : ISocket
{
    private enum State { CONNECTING, CONNECTED, CLOSED }

    private readonly ISocket m_inner;
    private State m_state;
    private bool m_partyResetInProgress;
    private readonly System.Collections.Generic.Queue<ZPackage> m_held = new System.Collections.Generic.Queue<ZPackage>();

    public ZPlayFabSocket(ISocket inner) { m_inner = inner; m_state = inner.IsConnected() ? State.CONNECTED : State.CONNECTING; }

    private bool PartyResetInProgress() => m_partyResetInProgress;

    /// <summary>A relay reset: sends are held until <see cref="EndPartyReset"/>.</summary>
    public void BeginPartyReset() => m_partyResetInProgress = true;
    public void EndPartyReset() { m_partyResetInProgress = false; while (m_held.Count > 0) m_inner.Send(m_held.Dequeue()); }

    private void Refresh() { if (m_state != State.CLOSED && !m_inner.IsConnected()) m_state = State.CLOSED; else if (m_state == State.CONNECTING && m_inner.IsConnected()) m_state = State.CONNECTED; }

    public bool IsConnected() { Refresh(); return m_state == State.CONNECTED; }
    public void Send(ZPackage pkg)
    {
        if (!IsConnected() || pkg == null) return;
        if (m_partyResetInProgress) m_held.Enqueue(new ZPackage(pkg.GetArray())); else m_inner.Send(pkg);
    }
    public ZPackage Recv() { Refresh(); return m_state == State.CLOSED ? null : m_inner.Recv(); }
    public string GetHostName() => m_inner.GetHostName();
    public void Close() { m_state = State.CLOSED; m_inner.Close(); }
    public void Dispose() => Close();
}
