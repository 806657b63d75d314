/*
 * Keeps temporary minimap pins for generated-zone objects near the local player in step with scan
 * and remote results. Tick resets everything when the feature is off or the world, minimap, player
 * or radius is missing. Otherwise it culls owned pins outside the radius about every half second,
 * or at once after an 8-unit move or a shrinking radius. On the server it also starts a scan
 * coroutine every 15 seconds. Scans and remote candidates add pins through MinimapPatch and own
 * only non-permanent ones, which later drop out when absent from a complete result.
 */
using System.Collections.Generic;
using AutoMapPins.Model;
using AutoMapPins.Patches;
using UnityEngine;

namespace AutoMapPins.Discovery {
internal sealed class GeneratedPinService {
    private const float RefreshSeconds = 15f;
    private const float CullIntervalSeconds = 0.5f;
    private const float ImmediateCullMovement = 8f;
    private readonly MonoBehaviour _owner;
    /// <summary>
    /// _ownedPins and _ownedPinLookup must always change together; the first maps keys for removal,
    /// the second answers Owns.
    /// </summary>
    private readonly Dictionary<PositionedObject, MapPin> _ownedPins = new Dictionary<PositionedObject, MapPin>();
    private readonly HashSet<MapPin> _ownedPinLookup = new HashSet<MapPin>();
    /// <summary>
    /// Scratch list so pins are removed after iterating _ownedPins, never during it.
    /// </summary>
    private readonly List<PositionedObject> _expiredPins = new List<PositionedObject>();
    private float _nextCullAt;
    private float _lastCullRadius;
    private Vector3 _lastCullCenter;
    private Coroutine _scan;
    private float _nextScanAt;
    private ZNet _world;

    internal GeneratedPinService(MonoBehaviour owner) => _owner = owner;

    internal void Tick() {
        bool enabled = AutoMapPinsPlugin.DiscoverGeneratedZonePins.Value;
        ZNet world = ZNet.instance;
        if (!enabled || !world || !Minimap.instance || !Player.m_localPlayer
            || !DiscoveryRadiusService.TryGetCurrentRadius(out float radius)) {
            Reset();
            return;
        }

        // A different ZNet instance means a new session, so pins from the old one are removed
        // first.
        if (world != _world) {
            Reset();
            _world = world;
        }

        Vector3 center = Player.m_localPlayer.transform.position;
        // For example, a radius dropping from 100 to 80, or a move of 8 units (64 squared), culls
        // without waiting for the timer.
        if (Time.time >= _nextCullAt || radius < _lastCullRadius
            || DistanceSquaredXZ(center, _lastCullCenter) >= ImmediateCullMovement * ImmediateCullMovement) {
            _nextCullAt = Time.time + CullIntervalSeconds;
            _lastCullRadius = radius;
            _lastCullCenter = center;
            CullOutOfRangePins(center, radius);
        }

        // Only one scan runs at a time, and the next is scheduled 15 seconds after this one
        // starts.
        if (!world.IsServer() || _scan != null || Time.time < _nextScanAt) return;

        _nextScanAt = Time.time + RefreshSeconds;
        _scan = _owner.StartCoroutine(Scan(center, radius, world));
    }

    private System.Collections.IEnumerator Scan(Vector3 center, float radius, ZNet world) {
        // Waits one frame so the scan work begins outside the Tick call.
        yield return null;
        try {
            HashSet<PositionedObject> seen = new HashSet<PositionedObject>();
            GeneratedZoneScanner.ScanStats? result = null;
            int added = 0;
            var sectors = GeneratedZoneScanner.Scan(center, radius, candidate => {
                // The scan spans frames, so world, setting and radius are rechecked for each
                // candidate.
                if (world != ZNet.instance || !AutoMapPinsPlugin.DiscoverGeneratedZonePins.Value
                    || !DiscoveryRadiusService.IsWithinDiscoveryRadius(candidate.Position)) return;
                PositionedObject key = new PositionedObject(candidate.Name, candidate.Position);
                seen.Add(key);
                if (_ownedPins.TryGetValue(key, out MapPin existing)) {
                    // An owned pin the minimap still holds is kept; if the minimap lost it, the
                    // stale entry is dropped and a new pin upserted.
                    if (MinimapPatch.ContainsDistantPin(existing)) return;
                    _ownedPins.Remove(key);
                    _ownedPinLookup.Remove(existing);
                }
                MapPin pin = MinimapPatch.UpsertDistantPin(key);
                if (pin == null) return;
                added++;
                // Permanent pins count as added but are not owned, so this service never removes
                // them.
                if (pin.Config.IsPermanent != true) {
                    _ownedPins[key] = pin;
                    _ownedPinLookup.Add(pin);
                }
            }, stats => result = stats);
            while (sectors.MoveNext()) {
                // Stops between sectors if the world changed or the feature was turned off.
                if (world != ZNet.instance || !AutoMapPinsPlugin.DiscoverGeneratedZonePins.Value) {
                    _scan = null;
                    yield break;
                }
                yield return sectors.Current;
            }
            if (result.HasValue) {
                // A truncated scan may have missed objects, so unseen pins are removed only after
                // a full scan.
                if (!result.Value.Truncated) RemoveUnseenPins(seen);
                AutoMapPinsPlugin.Log.LogInfo($"generated-zone scan: radius {radius:F0}m, sectors {result.Value.Sectors}, " +
                    $"examined {result.Value.Examined}, candidates {result.Value.Candidates}, " +
                    $"new pins {added}, temporary pins {_ownedPins.Count}, " +
                    $"truncated {result.Value.Truncated}");
            }
        } finally {
            _scan = null;
        }
    }

    internal void ApplyRemoteCandidate(GeneratedPinWireProtocol.Entry entry,
            HashSet<PositionedObject> seen) {
        if (!AutoMapPinsPlugin.DiscoverGeneratedZonePins.Value || !Minimap.instance) return;
        if (!DiscoveryRadiusService.IsWithinDiscoveryRadius(entry.Position)) return;
        PositionedObject key = new PositionedObject(entry.Prefab, entry.Position);
        seen.Add(key);
        if (_ownedPins.TryGetValue(key, out MapPin existing)) {
            if (MinimapPatch.ContainsDistantPin(existing)) return;
            _ownedPins.Remove(key);
            _ownedPinLookup.Remove(existing);
        }
        MapPin pin = MinimapPatch.UpsertDistantPin(key);
        if (pin != null && pin.Config.IsPermanent != true) {
            _ownedPins[key] = pin;
            _ownedPinLookup.Add(pin);
        }
    }

    internal void CommitRemoteSnapshot(HashSet<PositionedObject> seen) => RemoveUnseenPins(seen);

    private void RemoveUnseenPins(HashSet<PositionedObject> seen) {
        _expiredPins.Clear();
        foreach (KeyValuePair<PositionedObject, MapPin> owned in _ownedPins) {
            if (!seen.Contains(owned.Key)) _expiredPins.Add(owned.Key);
        }
        RemoveExpiredPins();
    }

    private void CullOutOfRangePins(Vector3 center, float radius) {
        _expiredPins.Clear();
        float radiusSq = radius * radius;
        foreach (KeyValuePair<PositionedObject, MapPin> owned in _ownedPins) {
            // Pins also expire when ExplorationSkillGate reports their config as locked.
            if (DistanceSquaredXZ(center, owned.Key.ObjectPosition) >
                    radiusSq || !ExplorationSkillGate.IsUnlocked(owned.Value.Config)) {
                _expiredPins.Add(owned.Key);
            }
        }
        RemoveExpiredPins();
    }

    private void RemoveExpiredPins() {
        foreach (PositionedObject key in _expiredPins) {
            if (_ownedPins.TryGetValue(key, out MapPin pin)) {
                MinimapPatch.RemoveDistantPin(pin);
                _ownedPins.Remove(key);
                _ownedPinLookup.Remove(pin);
            }
        }
        _expiredPins.Clear();
    }

    internal bool Owns(MapPin pin) => _ownedPinLookup.Contains(pin);

    internal void Reset() {
        // The scan is stopped before clearing so it cannot add pins afterwards; zeroed timers make
        // the next Tick cull and, on a server, scan at once.
        if (_scan != null) {
            _owner.StopCoroutine(_scan);
            _scan = null;
        }
        foreach (MapPin pin in _ownedPins.Values) MinimapPatch.RemoveDistantPin(pin);
        _ownedPins.Clear();
        _ownedPinLookup.Clear();
        _expiredPins.Clear();
        _nextCullAt = 0f;
        _lastCullRadius = 0f;
        _lastCullCenter = default;
        _nextScanAt = 0f;
        _world = null;
    }

    private static float DistanceSquaredXZ(Vector3 a, Vector3 b) {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return dx * dx + dz * dz;
    }
}
}
