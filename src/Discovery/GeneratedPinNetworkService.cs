/*
 * Implements a small client/server protocol over the game's ZNet RPC connections, letting a client
 * ask the server to scan generated zones around the player and stream back pin candidates. Tick is
 * called repeatedly: on a server it registers Hello and Request handlers once per ready peer
 * connection and periodically prunes per-peer state; on a client it handshakes with Hello/HelloAck
 * and, once the server confirms the protocol version, sends a scan request at most every 20
 * seconds. The server validates and rate-limits each request, then runs a coroutine that sends
 * candidates in numbered batches ending with a final batch. The client feeds each batch into
 * GeneratedPinService through the shared _seen set and commits a snapshot only when the response
 * tracker reports the sequence complete. A change of ZNet instance resets everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AutoMapPins.Model;
using UnityEngine;

namespace AutoMapPins.Discovery;

/// <summary>
/// Bridges generated-pin discovery through the game's existing ZNet authority.
/// </summary>
internal sealed class GeneratedPinNetworkService
{
    /// <summary>
    /// Message names carry a version suffix, and client and server must use identical strings.
    /// Hello and HelloAck also carry the protocol version, and both sides check it.
    /// </summary>
    private const string Hello = "AMP.GZP.Hello.1";
    private const string HelloAck = "AMP.GZP.HelloAck.1";
    private const string Request = "AMP.GZP.Request.1";
    private const string Response = "AMP.GZP.Response.1";
    /// <summary>
    /// Measured from the moment a request is sent, so a reply that takes longer than this delays
    /// the next request until it finishes or times out.
    /// </summary>
    private const float RequestInterval = 20f;
    private const float RequestTimeout = 45f;
    private const float HelloRetryInterval = 10f;
    private const int MaximumHelloAttempts = 3;

    private readonly MonoBehaviour _owner;
    private readonly GeneratedPinRequestLimiter _limiter = new();
    private readonly GeneratedPinResponseTracker _tracker = new();
    /// <summary>
    /// One running scan coroutine per peer uid, kept so Reset can stop them.
    /// </summary>
    private readonly Dictionary<long, Coroutine> _serverScans = new();
    /// <summary>
    /// Ensures Register is called only once per connection object; entries for connections that
    /// have gone away are dropped during the periodic cleanup.
    /// </summary>
    private readonly HashSet<ZRpc> _registeredConnections = new();
    /// <summary>
    /// Collects the candidates applied during the current request; it is handed to the pin service
    /// when committing.
    /// </summary>
    private readonly HashSet<PositionedObject> _seen = new();
    private ZNet _world;
    private ZNetPeer _serverPeer;
    private ZRpc _clientRpc;
    private GeneratedPinService _pins;
    private int _helloAttempts;
    private float _nextHelloAt;
    private bool _supported;
    private bool _waiting;
    private float _nextRequestAt;
    private float _requestDeadline;
    private int _requestId;
    private float _nextPeerCleanupAt;

    internal GeneratedPinNetworkService(MonoBehaviour owner) =>
        _owner = owner;

    internal void Tick(GeneratedPinService pins)
    {
        var world = ZNet.instance;
        if (!world) { Reset(); return; }
        // A new ZNet instance means a new session, so all client and server state is discarded
        // before it is adopted.
        if (world != _world) { Reset(); _world = world; }
        if (world.IsServer())
        {
            foreach (var peer in world.GetPeers())
                if (peer.IsReady() && peer.m_rpc != null && _registeredConnections.Add(peer.m_rpc))
                {
                    peer.m_rpc.Register<int>(Hello, OnHello);
                    peer.m_rpc.Register<ZPackage>(Request, OnRequest);
                }
            // Every 60 seconds the limiter forgets peers that left and registrations for dead
            // connections are dropped, so a reconnect gets fresh handlers.
            if (Time.time >= _nextPeerCleanupAt)
            {
                _nextPeerCleanupAt = Time.time + 60f;
                var active = new HashSet<long>();
                var liveConnections = new HashSet<ZRpc>();
                foreach (var peer in world.GetPeers())
                {
                    active.Add(peer.m_uid);
                    if (peer.m_rpc != null) liveConnections.Add(peer.m_rpc);
                }
                _limiter.Prune(active);
                _registeredConnections.IntersectWith(liveConnections);
            }
            return;
        }
        var server = world.GetServerPeer();
        if (!AutoMapPinsPlugin.DiscoverGeneratedZonePins.Value || !Player.m_localPlayer ||
            !Minimap.instance || pins == null || server == null || !server.IsReady() ||
            server.m_rpc == null || !server.m_rpc.IsConnected())
        { ResetClient(pins); return; }
        // A new server peer or connection object clears the handshake and registers the client
        // handlers on it.
        if (_serverPeer != server || _clientRpc != server.m_rpc)
        {
            ResetClient(pins);
            _serverPeer = server;
            _clientRpc = server.m_rpc;
            _clientRpc.Register<int>(HelloAck, OnHelloAck);
            _clientRpc.Register<ZPackage>(Response, OnResponse);
        }
        _pins = pins;
        // Hello is sent at most three times, 10 seconds apart; after the third without an ack,
        // nothing more is sent until ResetClient runs.
        if (!_supported && _helloAttempts < MaximumHelloAttempts && Time.time >= _nextHelloAt)
        {
            _helloAttempts++;
            _nextHelloAt = Time.time + HelloRetryInterval;
            _clientRpc.Invoke(Hello, new object[] { GeneratedPinWireProtocol.ProtocolVersion });
            if (_helloAttempts == MaximumHelloAttempts)
                AutoMapPinsPlugin.Log.LogWarning(
                    "generated-zone server capability not yet confirmed; no scan until acknowledged");
        }
        if (!_supported) return;
        // On timeout only the in-flight tracking is cleared; pins already on the map are not
        // reset.
        if (_waiting && Time.time > _requestDeadline)
        {
            _tracker.Reset();
            _waiting = false;
            AutoMapPinsPlugin.Log.LogWarning("generated-zone server scan timed out; preserving existing pins");
        }
        if (_waiting || Time.time < _nextRequestAt ||
            !DiscoveryRadiusService.TryGetCurrentRadius(out var radius)) return;
        radius = Math.Min(radius, GeneratedZoneScanner.MaximumRadius);
        var player = Player.m_localPlayer;
        var center = player.transform.position;
        if (!GeneratedZoneScanner.ValidCenter(center)) return;
        // Ids start at 1 and wrap from int.MaxValue back to 1.
        _requestId = _requestId == int.MaxValue ? 1 : _requestId + 1;
        _tracker.Begin(_requestId, center, radius);
        _seen.Clear();
        _waiting = true;
        _requestDeadline = Time.time + RequestTimeout;
        _nextRequestAt = Time.time + RequestInterval;
        // Field order must match OnRequest, which reads version, id, center and radius and rejects
        // any trailing bytes.
        var packet = new ZPackage();
        packet.Write(GeneratedPinWireProtocol.ProtocolVersion);
        packet.Write(_requestId);
        packet.Write(center);
        packet.Write(radius);
        _clientRpc.Invoke(Request, new object[] { packet });
    }

    /// <summary>
    /// Returns the peer owning this connection only on the server of the tracked world and only
    /// while it is ready and connected; otherwise null.
    /// </summary>
    private ZNetPeer ConnectedPeer(ZRpc rpc)
    {
        var world = ZNet.instance;
        if (!world || world != _world || !world.IsServer()) return null;
        foreach (var peer in world.GetPeers())
            if (peer.m_rpc == rpc && peer.IsReady() && rpc.IsConnected()) return peer;
        return null;
    }

    private void OnHello(ZRpc rpc, int version)
    {
        // A server with the feature disabled or a different protocol version stays silent, so the
        // client never marks it as supported.
        if (!AutoMapPinsPlugin.DiscoverGeneratedZonePins.Value ||
            version != GeneratedPinWireProtocol.ProtocolVersion || ConnectedPeer(rpc) == null) return;
        rpc.Invoke(HelloAck, new object[] { GeneratedPinWireProtocol.ProtocolVersion });
    }

    private void OnHelloAck(ZRpc rpc, int version)
    {
        // Accepts an ack only on a client, from the current server connection, after at least one
        // Hello was sent, and only with a matching version.
        if (!ReferenceEquals(ZNet.instance, _world) || !ZNet.instance || ZNet.instance.IsServer() ||
            _serverPeer == null || !ReferenceEquals(rpc, _clientRpc) ||
            !ReferenceEquals(rpc, _serverPeer.m_rpc) || _helloAttempts == 0 ||
            version != GeneratedPinWireProtocol.ProtocolVersion) return;
        if (!_supported)
            AutoMapPinsPlugin.Log.LogInfo("generated-zone dedicated server supports remote pin scans");
        _supported = true;
    }

    private void OnRequest(ZRpc rpc, ZPackage packet)
    {
        var world = ZNet.instance;
        var peer = ConnectedPeer(rpc);
        if (!world || peer == null || !AutoMapPinsPlugin.DiscoverGeneratedZonePins.Value ||
            packet == null || packet.Size() > 64) return;
        int version;
        int id;
        Vector3 center;
        float radius;
        try
        {
            packet.SetPos(0);
            version = packet.ReadInt();
            if (version != GeneratedPinWireProtocol.ProtocolVersion) return;
            id = packet.ReadInt();
            center = packet.ReadVector3();
            radius = packet.ReadSingle();
            if (packet.GetPos() != packet.Size()) return;
        }
        catch (Exception) { return; }
        // Validation yields a normalized center, which is what the scan uses; the peer's reference
        // position is passed along with the requested center and radius.
        if (!GeneratedPinRequestPolicy.TryValidate(id, center, peer.GetRefPos(), radius, out var normalized)) return;
        // The per-peer limiter refuses a new scan while its rules do not allow one; End or Forget
        // in ServerScan releases it.
        if (!_limiter.TryBegin(peer.m_uid, Time.time)) return;
        _serverScans[peer.m_uid] = _owner.StartCoroutine(ServerScan(world, peer, id, normalized, radius));
    }

    private IEnumerator ServerScan(ZNet world, ZNetPeer peer, int id, Vector3 center, float radius)
    {
        var clientId = peer.m_uid;
        // Waits one frame so the scan does not start inside the RPC handler.
        yield return null;
        var sequence = 0;
        var batch = new List<GeneratedPinWireProtocol.Entry>(GeneratedPinWireProtocol.MaximumBatchSize);
        GeneratedZoneScanner.ScanStats? stats = null;
        var sent = 0;
        try
        {
            var scan = GeneratedZoneScanner.Scan(center, radius, candidate =>
            {
                batch.Add(new GeneratedPinWireProtocol.Entry(candidate.Id, candidate.Name, candidate.Position));
                if (batch.Count < GeneratedPinWireProtocol.MaximumBatchSize) return;
                // The sequence number advances even when the send fails; only delivered entries
                // are counted in sent.
                if (SendBatch(world, peer, id, sequence++, false, false, batch))
                    sent += batch.Count;
                batch.Clear();
            }, done => stats = done);
            while (scan.MoveNext())
            {
                if (world != ZNet.instance ||
                    !AutoMapPinsPlugin.DiscoverGeneratedZonePins.Value ||
                    world.GetPeer(clientId) != peer || !peer.IsReady() || !peer.m_rpc.IsConnected()) yield break;
                yield return scan.Current;
            }
            if (world == ZNet.instance && AutoMapPinsPlugin.DiscoverGeneratedZonePins.Value &&
                world.GetPeer(clientId) == peer && peer.IsReady())
            {
                // The final batch carries the remaining entries, possibly none; if the scan never
                // reported stats it is marked truncated.
                if (SendBatch(world, peer, id, sequence, true, stats?.Truncated ?? true, batch))
                    sent += batch.Count;
                AutoMapPinsPlugin.Log.LogInfo(
                    $"remote generated-zone scan peer {clientId}: " +
                    $"sectors {stats?.Sectors ?? 0}, examined {stats?.Examined ?? 0}, " +
                    $"candidates {stats?.Candidates ?? 0}, sent {sent}, " +
                    $"truncated {stats?.Truncated ?? true}");
            }
        }
        finally
        {
            _serverScans.Remove(clientId);
            // The limiter is ended normally while the same peer is still connected, otherwise the
            // peer is forgotten entirely.
            if (world.GetPeer(clientId) == peer) _limiter.End(clientId);
            else _limiter.Forget(clientId);
        }
    }

    private static bool SendBatch(
        ZNet world, ZNetPeer peer, int id, int sequence, bool final, bool truncated,
        List<GeneratedPinWireProtocol.Entry> batch)
    {
        // Returns false without sending when the world changed or the peer is no longer the live,
        // ready connection for its uid.
        if (world != ZNet.instance || world.GetPeer(peer.m_uid) != peer ||
            !peer.IsReady() || !peer.m_rpc.IsConnected()) return false;
        peer.m_rpc.Invoke(Response, new object[]
        { GeneratedPinWireProtocol.Encode(id, sequence, final, truncated, batch) });
        return true;
    }

    private void OnResponse(ZRpc rpc, ZPackage packet)
    {
        if (!_waiting || !ReferenceEquals(ZNet.instance, _world) || !ZNet.instance || ZNet.instance.IsServer() ||
            _serverPeer == null || !ReferenceEquals(rpc, _clientRpc) ||
            !ReferenceEquals(rpc, _serverPeer.m_rpc) || _pins == null ||
            !AutoMapPinsPlugin.DiscoverGeneratedZonePins.Value ||
            !GeneratedPinWireProtocol.TryDecode(packet, out var id, out var sequence, out var final, out var truncated,
                out var entries) || !_tracker.TryAccept(id, sequence, final, truncated, entries,
                out var complete)) return;
        // Entries are applied as each batch arrives, not only at the end.
        foreach (var entry in entries) _pins.ApplyRemoteCandidate(entry, _seen);
        if (!final) return;
        // A final batch that the tracker does not report complete ends waiting without committing
        // the snapshot.
        if (complete) _pins.CommitRemoteSnapshot(_seen);
        _waiting = false;
        AutoMapPinsPlugin.Log.LogInfo(
            $"remote generated-zone scan complete: items {_seen.Count}, " +
            $"truncated {truncated}");
    }

    private void ResetClient(GeneratedPinService pins)
    {
        // Pins are reset only if a server connection had been adopted, so repeated resets while
        // disconnected leave pins alone.
        if (_serverPeer != null) pins?.Reset();
        _tracker.Reset();
        _seen.Clear();
        _serverPeer = null;
        _clientRpc = null;
        _pins = null;
        _helloAttempts = 0;
        _nextHelloAt = 0f;
        _supported = false;
        _waiting = false;
        _nextRequestAt = 0f;
    }

    /// <summary>
    /// Full reset for a new or missing world: clears client state and stops every running server
    /// scan coroutine.
    /// </summary>
    internal void Reset()
    {
        ResetClient(_pins);
        // Copied with ToList before stopping the coroutines.
        foreach (var scan in _serverScans.Values.ToList()) _owner.StopCoroutine(scan);
        _serverScans.Clear();
        _limiter.Reset();
        _registeredConnections.Clear();
        _nextPeerCleanupAt = 0f;
        _world = null;
    }
}
