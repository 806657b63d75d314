/*
 * Checks requests to scan for generated pins and limits how often peers may make them. TryValidate
 * rejects a non-positive id, a radius that is not finite, not positive or above the scanner's
 * maximum, and an invalid center or peer position. It also rejects a claimed center more than 128
 * units from the peer in the XZ plane. GeneratedPinRequestLimiter separately allows at most two
 * active peers and one start per peer every 15 seconds; End, Forget, Prune and Reset release that
 * state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AutoMapPins.Discovery {
internal static class GeneratedPinRequestPolicy {
    internal const float MaximumPeerOffset = 128f;
    internal const int MaximumConcurrentRequests = 2;
    internal const float MinimumSecondsBetweenRequests = 15f;

    internal static bool TryValidate(int requestId, Vector3 claimedCenter, Vector3 peerPosition,
            float requestedRadius, out Vector3 scanCenter) {
        scanCenter = claimedCenter;
        if (requestId <= 0 || !IsFinite(requestedRadius) || requestedRadius <= 0f ||
                requestedRadius > GeneratedZoneScanner.MaximumRadius ||
                !GeneratedZoneScanner.ValidCenter(claimedCenter) ||
                !GeneratedZoneScanner.ValidCenter(peerPosition)) return false;
        // Only x and z count, so height never matters; squares avoid a root, e.g. dx 100, dz 80
        // gives 16400 > 16384 (128 squared), rejected.
        float dx = claimedCenter.x - peerPosition.x;
        float dz = claimedCenter.z - peerPosition.z;
        return dx * dx + dz * dz <= MaximumPeerOffset * MaximumPeerOffset;
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

internal sealed class GeneratedPinRequestLimiter {
    private readonly Dictionary<long, float> _lastRequestAt = new Dictionary<long, float>();
    private readonly HashSet<long> _activePeers = new HashSet<long>();

    internal bool TryBegin(long peerId, float now) {
        // A peer with a request already running is refused, and so is any peer once two are
        // active.
        if (peerId <= 0 || float.IsNaN(now) || float.IsInfinity(now) ||
                _activePeers.Contains(peerId) ||
                _activePeers.Count >= GeneratedPinRequestPolicy.MaximumConcurrentRequests) {
            return false;
        }
        if (_lastRequestAt.TryGetValue(peerId, out float last)) {
            // A clock that went backwards is refused; with last 10, now 24 fails (14 < 15) and now
            // 25 passes.
            if (now < last || now - last < GeneratedPinRequestPolicy.MinimumSecondsBetweenRequests) {
                return false;
            }
        }
        _activePeers.Add(peerId);
        // The cooldown counts from the start of a request, not from End.
        _lastRequestAt[peerId] = now;
        return true;
    }

    /// <summary>
    /// Frees only the concurrency slot; the peer's cooldown timestamp stays.
    /// </summary>
    internal void End(long peerId) => _activePeers.Remove(peerId);

    internal void Forget(long peerId) {
        _activePeers.Remove(peerId);
        _lastRequestAt.Remove(peerId);
    }

    internal void Prune(ISet<long> connectedPeers) {
        // Keys are copied because Forget changes the dictionary; every active peer also has a
        // timestamp, so stale active slots are cleared too.
        foreach (long peerId in new List<long>(_lastRequestAt.Keys)) {
            if (!connectedPeers.Contains(peerId)) Forget(peerId);
        }
    }

    internal void Reset() {
        _activePeers.Clear();
        _lastRequestAt.Clear();
    }
}
}
