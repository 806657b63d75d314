/*
 * Encodes and decodes batches of generated-pin entries for network packets and checks that
 * response batches match one outstanding request. A packet holds a version, request id, sequence,
 * final and truncated flags, a count and up to 32 entries of id, prefab name and position, within
 * 8 KiB. GeneratedPinResponseTracker is primed by Begin with the request's id, origin and radius.
 * TryAccept then takes batches in strict sequence order until one marked final, rejecting entries
 * outside the radius or past the scanner's candidate cap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AutoMapPins.Discovery {
internal static class GeneratedPinWireProtocol {
    internal const int ProtocolVersion = 1;
    internal const int MaximumBatchSize = 32;
    internal const int MaximumPacketBytes = 8 * 1024;
    internal const int MaximumPrefabNameLength = 128;

    internal readonly struct Entry {
        internal readonly ZDOID Id;
        internal readonly string Prefab;
        internal readonly Vector3 Position;
        internal Entry(ZDOID id, string prefab, Vector3 position) {
            Id = id;
            Prefab = prefab;
            Position = position;
        }
    }

    internal static ZPackage Encode(int requestId, int sequence, bool final, bool truncated,
            IReadOnlyList<Entry> entries) {
        // Bad arguments throw here, while TryDecode reports bad input by returning false.
        if (requestId <= 0 || sequence < 0 || entries.Count > MaximumBatchSize) {
            throw new System.ArgumentOutOfRangeException(nameof(entries));
        }
        ZPackage package = new ZPackage();
        package.Write(ProtocolVersion);
        package.Write(requestId);
        package.Write(sequence);
        package.Write(final);
        package.Write(truncated);
        package.Write(entries.Count);
        foreach (Entry entry in entries) {
            // Each entry is checked while writing, so an invalid one aborts the whole encode.
            if (!Valid(entry)) {
                throw new System.ArgumentException("Invalid remote pin entry", nameof(entries));
            }
            package.Write(entry.Id);
            package.Write(entry.Prefab);
            package.Write(entry.Position);
        }
        // Size is checked after writing because prefab strings vary in length.
        if (package.Size() > MaximumPacketBytes) {
            throw new System.ArgumentException("Remote pin packet exceeds maximum size", nameof(entries));
        }
        return package;
    }

    internal static bool TryDecode(ZPackage packet, out int requestId, out int sequence,
            out bool final, out bool truncated, out List<Entry> entries) {
        requestId = 0;
        sequence = 0;
        final = false;
        truncated = false;
        entries = new List<Entry>();
        // Oversized packets are refused before any reading.
        if (packet == null || packet.Size() > MaximumPacketBytes) return false;
        try {
            // Rewinds so decoding starts at the header whatever position the package had.
            packet.SetPos(0);
            if (packet.ReadInt() != ProtocolVersion) return false;
            requestId = packet.ReadInt();
            sequence = packet.ReadInt();
            final = packet.ReadBool();
            truncated = packet.ReadBool();
            int count = packet.ReadInt();
            if (requestId <= 0 || sequence < 0 || count < 0 || count > MaximumBatchSize ||
                    truncated && !final) {
                return false;
            }
            for (int i = 0; i < count; i++) {
                // Fields are read in the same order Encode writes them.
                Entry entry = new Entry(packet.ReadZDOID(), packet.ReadString(), packet.ReadVector3());
                if (!Valid(entry)) return false;
                entries.Add(entry);
            }
            // Leftover bytes after the last entry make the packet invalid.
            return packet.GetPos() == packet.Size();
        } catch (System.Exception) {
            // Any read failure yields an empty entry list, though the header outputs may keep
            // partly read values.
            entries.Clear();
            return false;
        }
    }

    /// <summary>
    /// The entry id is not checked, only the prefab name and position.
    /// </summary>
    private static bool Valid(Entry entry) =>
        !string.IsNullOrWhiteSpace(entry.Prefab) && entry.Prefab.Length <= MaximumPrefabNameLength &&
        Finite(entry.Position.x) && Finite(entry.Position.y) && Finite(entry.Position.z);

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

internal sealed class GeneratedPinResponseTracker {
    private int _requestId;
    private int _nextSequence;
    private int _received;
    private Vector3 _origin;
    private float _radius;
    private bool _active;

    internal void Begin(int requestId, Vector3 origin, float radius) {
        // Only x and z of the origin matter, because acceptance measures horizontal distance.
        if (requestId <= 0 || !Valid(radius) || radius <= 0f || radius > GeneratedZoneScanner.MaximumRadius ||
                !Valid(origin.x) || !Valid(origin.z)) {
            throw new System.ArgumentException("Invalid remote scan request");
        }
        _requestId = requestId;
        _nextSequence = 0;
        _received = 0;
        _origin = origin;
        _radius = radius;
        _active = true;
    }

    internal bool TryAccept(int requestId, int sequence, bool final, bool truncated,
            IReadOnlyList<GeneratedPinWireProtocol.Entry> entries, out bool complete) {
        complete = false;
        // Batches must arrive as 0, 1, 2 and so on; a repeat or gap is refused without advancing
        // the sequence.
        if (!_active || requestId != _requestId || sequence != _nextSequence ||
                truncated && !final || entries.Count > GeneratedPinWireProtocol.MaximumBatchSize ||
                _received + entries.Count > GeneratedZoneScanner.MaximumCandidates) {
            return false;
        }
        // Example: radius 50 gives a limit of 2500, so dx 30, dz 40 (2500) is accepted and dz 41
        // is not.
        float limit = _radius * _radius;
        foreach (GeneratedPinWireProtocol.Entry entry in entries) {
            float dx = entry.Position.x - _origin.x;
            float dz = entry.Position.z - _origin.z;
            // One bad entry rejects the whole batch and leaves the counters unchanged.
            if (!Valid(dx) || !Valid(dz) || dx * dx + dz * dz > limit ||
                    string.IsNullOrWhiteSpace(entry.Prefab) ||
                    entry.Prefab.Length > GeneratedPinWireProtocol.MaximumPrefabNameLength) {
                return false;
            }
        }
        _received += entries.Count;
        _nextSequence++;
        if (final) {
            _active = false;
            // A final batch ends the request; it counts as complete only when not truncated.
            complete = !truncated;
        }
        return true;
    }

    internal void Reset() {
        // The sequence, origin and radius are left as they are; Begin overwrites them, and
        // TryAccept refuses everything while inactive.
        _active = false;
        _requestId = 0;
        _received = 0;
    }

    private static bool Valid(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
}
