/*
 * Finds pin candidates around a position from the ZDO manager's sector data, including objects
 * that are not loaded in the scene. EnumerateSectors turns a circle into the 64 m grid sectors it
 * touches. Scan is an enumerator meant to be driven as a coroutine: it walks those sectors,
 * filters their ZDOs by height, distance, active pin configuration and picked state, and passes
 * each match to onCandidate. It yields at intervals and stops at fixed caps on examined objects
 * and on candidates. onComplete then receives counts and a truncation flag, but the early guard
 * exits return without calling it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AutoMapPins.Discovery
{
    // The given position is only an origin. Results come from generated
    // ZDO sectors, not from loaded scene objects or explored map state.
    internal static class GeneratedZoneScanner
    {
        /// <summary>
        /// Truncated is true when either the examined-object cap or the candidate cap ended the
        /// scan.
        /// </summary>
        internal readonly struct ScanStats
        {
            internal readonly int Sectors;
            internal readonly int Candidates;
            internal readonly int Examined;
            internal readonly bool Truncated;

            internal ScanStats(int sectors, int candidates, int examined, bool truncated)
            {
                Sectors = sectors;
                Candidates = candidates;
                Examined = examined;
                Truncated = truncated;
            }
        }

        internal readonly struct Candidate
        {
            internal readonly ZDOID Id;
            internal readonly string Name;
            internal readonly Vector3 Position;

            internal Candidate(ZDOID id, string name, Vector3 position)
            {
                Id = id;
                Name = name;
                Position = position;
            }
        }

        /// <summary>
        /// Larger radii are clamped to this value in both EnumerateSectors and Scan.
        /// </summary>
        internal const float MaximumRadius = 1100f;
        internal const int SectorsPerFrame = 8;
        internal const int MaximumCandidates = 2000;
        internal const int CandidatesPerFrame = 32;
        internal const int ObjectsPerFrame = 256;
        internal const int MaximumExaminedObjects = 20000;
        /// <summary>
        /// Centers whose x or z lies beyond ±32768 are rejected by ValidCenter.
        /// </summary>
        internal const float MaximumWorldCoordinate = 32768f;

        // Every intersecting sector is derived from the sector grid so the
        // search remains a mathematical bound.
        private const float SectorSize = 64f;
        /// <summary>
        /// Sector i is centered at i*64 and spans ±32 m, which is why 32 is added before dividing.
        /// </summary>
        private const float HalfSector = 32f;

        internal static bool ValidCenter(Vector3 center)
            => !float.IsNaN(center.x) && !float.IsNaN(center.z) &&
               !float.IsInfinity(center.x) && !float.IsInfinity(center.z) &&
               Math.Abs(center.x) <= MaximumWorldCoordinate &&
               Math.Abs(center.z) <= MaximumWorldCoordinate;

        // Guarantees every returned sector overlaps the radius before ZDO lookup.
        internal static IEnumerable<Vector2s> EnumerateSectors(Vector3 center, float radius)
        {
            if (float.IsNaN(radius) || radius <= 0f || !ValidCenter(center)) yield break;
            radius = Math.Min(radius, MaximumRadius);
            // For example, center.x 100 and radius 50 give minX = floor(82/64) = 1 and maxX =
            // floor(182/64) = 2. Sectors 1 and 2 cover 32..160, which contains the span 50..150.
            int minX = (int)Math.Floor((center.x - radius + HalfSector) / SectorSize);
            int maxX = (int)Math.Floor((center.x + radius + HalfSector) / SectorSize);
            int minY = (int)Math.Floor((center.z - radius + HalfSector) / SectorSize);
            int maxY = (int)Math.Floor((center.z + radius + HalfSector) / SectorSize);
            for (int x = minX; x <= maxX; x++)
            {
                // Indices outside the short range are skipped rather than turned into a Vector2s.
                if (x < short.MinValue || x > short.MaxValue) continue;
                for (int y = minY; y <= maxY; y++)
                {
                    if (y < short.MinValue || y > short.MaxValue) continue;
                    // This is the gap from the center to the sector square on each axis, 0 when
                    // inside. For center.x 100 and x = 2, |100 - 128| - 32 = -4, which becomes 0.
                    float dx = Math.Max(0f, Math.Abs(center.x - x * SectorSize) - HalfSector);
                    float dz = Math.Max(0f, Math.Abs(center.z - y * SectorSize) - HalfSector);
                    // Keeps only squares whose nearest point is within the circle, boundary
                    // included, so corner sectors of the bounding box are dropped.
                    if (dx * dx + dz * dz <= radius * radius) yield return new Vector2s(x, y);
                }
            }
        }

        internal static System.Collections.IEnumerator Scan(Vector3 center, float radius,
            Action<Candidate> onCandidate, Action<ScanStats> onComplete = null)
        {
            if (ZDOMan.instance == null || !ZNetScene.instance) yield break;
            if (onCandidate == null) yield break;
            if (float.IsNaN(radius) || radius <= 0f || !ValidCenter(center)) yield break;
            radius = Math.Min(radius, MaximumRadius);
            // The list is reused for every sector and cleared before each lookup.
            var sectorObjects = new List<ZDO>();
            // A single instance is built once and reused for every sector lookup.
            var oneSector = new SimulationDistance(0, 0, false);
            int sectorsChecked = 0;
            int candidatesFound = 0;
            int objectsExamined = 0;
            foreach (var sectorID in EnumerateSectors(center, radius))
            {
                sectorsChecked++;
                sectorObjects.Clear();
                ZDOMan.instance.FindSectorObjects(sectorID, oneSector, sectorObjects, null);
                foreach (var zdo in sectorObjects)
                {
                    // Counting before the cap keeps the chunked scan cost bounded.
                    if (objectsExamined >= MaximumExaminedObjects)
                    {
                        onComplete?.Invoke(new ScanStats(sectorsChecked, candidatesFound,
                            objectsExamined, true));
                        yield break;
                    }
                    objectsExamined++;
                    // Yields once per 256 objects examined across the whole scan, not per sector.
                    if (objectsExamined % ObjectsPerFrame == 0) yield return null;
                    // Re-check validity after every yield; the scene can change
                    // while a bounded scan spans multiple frames.
                    if (!zdo.IsValid()) continue;
                    var position = zdo.GetPosition();
                    // Objects above the detection height get no pin, as loaded ones get none.
                    if (position.y > AutoMapPinsPlugin.MaxDetectionHeight.Value) continue;
                    float dx = position.x - center.x;
                    float dz = position.z - center.z;
                    // Horizontal circle test; height was handled separately by the
                    // detection-height check.
                    if (dx * dx + dz * dz > radius * radius) continue;
                    // The prefab is looked up from the ZDO's prefab hash, and ZDOs with no known
                    // prefab are skipped.
                    var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    if (!prefab) continue;
                    string name = prefab.name;
                    // Validate before constructing a candidate or publishing.
                    if (name.Length > GeneratedPinWireProtocol.MaximumPrefabNameLength ||
                        !Data.Registry.ConfiguredPins.TryGetValue(name, out var config) ||
                        !config.IsActive.GetValueOrDefault()) continue;
                    // Already picked pickables are skipped.
                    if (prefab.GetComponent<Pickable>() &&
                        zdo.GetBool(ZDOVars.s_picked, false)) continue;
                    // Candidates already passed to onCandidate stay delivered when this cap stops
                    // the scan; it stops only when one more candidate is found.
                    if (candidatesFound >= MaximumCandidates)
                    {
                        onComplete?.Invoke(new ScanStats(sectorsChecked, candidatesFound,
                            objectsExamined, true));
                        yield break;
                    }
                    onCandidate(new Candidate(zdo.m_uid, name, position));
                    // The pre-increment counts the candidate just delivered, so a yield follows
                    // every 32nd delivery.
                    if (++candidatesFound % CandidatesPerFrame == 0) yield return null;
                }
                // Also yields after every 8th sector, independently of the object and candidate
                // yields.
                if (sectorsChecked % SectorsPerFrame == 0) yield return null;
            }
            // Reached only when every sector was walked without hitting a cap, so Truncated is
            // false.
            onComplete?.Invoke(new ScanStats(sectorsChecked, candidatesFound,
                objectsExamined, false));
        }
    }
}
