// Stand-in for the game's socket layer: ZNet as a dedicated server listening on 127.0.0.1:port, or
// a client connecting to it; each ZRpc sends length-prefixed ZPackages over its socket, and a
// reader thread per socket hands received packages to the frame loop.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public partial class ZNet
{
    /// <summary>This side's uid, said to the other side on connect.</summary>
    private readonly long m_uid = Process.GetCurrentProcess().Id;
    private readonly Stopwatch m_frameClock = new Stopwatch();
    private TcpListener m_listener;
    private bool m_client;
    private float m_lastFrameTime;
    private Vector3 m_sentRefPos;

    public void StartServer(int port)
    {
        var listener = m_listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            // Ends when the listener stops.
            try { while (true) { var socket = listener.AcceptTcpClient(); Host.Frames.Post(() => AddPeer(socket, false)); } }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public void Connect(int port)
    {
        m_client = true;
        AddPeer(new TcpClient("127.0.0.1", port), true);
    }

    /// <summary>The client says its uid first; the server answers with its own.</summary>
    private void AddPeer(TcpClient socket, bool server)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc(socket), m_server = server };
        peer.m_rpc.Register<long>("PeerInfo", (rpc, uid) =>
        {
            if (!server && peer.m_uid == 0) rpc.Invoke("PeerInfo", m_uid);
            peer.m_uid = uid;
        });
        peer.m_rpc.Register<Vector3>("RefPos", (rpc, position) => peer.m_refPos = position);
        m_peers.Add(peer);
        if (server) peer.m_rpc.Invoke("PeerInfo", m_uid);
    }

    private void Update()
    {
        m_peers.RemoveAll(peer => !peer.m_rpc.IsConnected());
        var server = GetServerPeer();
        if (server != null && Player.m_localPlayer && !Player.m_localPlayer.transform.position.Equals(m_sentRefPos))
        {
            m_sentRefPos = Player.m_localPlayer.transform.position;
            server.m_rpc.Invoke("RefPos", m_sentRefPos);
        }
        // The other side runs in real time, so while networked a frame lasts as long as the time it
        // advances.
        if (m_listener == null && !m_client) return;
        int wait = (int)((Time.time - m_lastFrameTime) * 1000f - m_frameClock.ElapsedMilliseconds);
        if (wait > 0) Thread.Sleep(wait);
        m_lastFrameTime = Time.time;
        m_frameClock.Restart();
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (var peer in m_peers) peer.m_rpc.Close();
    }
}

public partial class ZRpc
{
    private readonly TcpClient m_socket;
    private volatile bool m_connected = true;

    internal ZRpc(TcpClient socket)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
        new Thread(ReadPackages) { IsBackground = true }.Start();
    }

    public bool IsConnected() => m_connected;

    private void Send(ZPackage package)
    {
        if (!m_connected) return;
        var bytes = package.GetArray();
        var frame = new byte[4 + bytes.Length];
        BitConverter.GetBytes(bytes.Length).CopyTo(frame, 0);
        bytes.CopyTo(frame, 4);
        try { m_socket.GetStream().Write(frame, 0, frame.Length); }
        catch (IOException) { Close(); }
    }

    internal void Close()
    {
        m_connected = false;
        m_socket.Close();
    }

    /// <summary>Each package's int length, then its bytes, until the socket closes.</summary>
    private void ReadPackages()
    {
        var reader = new BinaryReader(m_socket.GetStream());
        try
        {
            while (m_connected)
            {
                var package = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
                Host.Frames.Post(() => Receive(package));
            }
        }
        catch (Exception) { }
        m_connected = false;
    }
}
