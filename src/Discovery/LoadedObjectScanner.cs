/*
 * Backs a debug scan of scene objects that are already loaded. LoadedObjectScanOptions parses a
 * radius and an "all" flag from command arguments in two grammars. LoadedObjectSceneScanner walks
 * the objects it is given, skips the player, UI transforms and, unless children are included,
 * non-networked child objects, and then feeds each object within the radius into a
 * LoadedObjectScanSummary. The summary groups entries by parsed ID, tracks count, nearest distance
 * and whether any entry was configured, and renders a report sorted by distance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace AutoMapPins.Discovery
{
    internal static class LoadedObjectScanOptions
    {
        internal const float MaximumLegacyRadius = 1000f;

        /// <summary>
        /// args[0] and args[1] are not inspected. The third argument is either "all" or a radius
        /// from 1 to 100, and a fourth is allowed only as "all" after a numeric radius.
        /// ["x","y","50","all"] gives 50 and true, ["x","y","all","all"] fails, and two arguments
        /// keep radius 30.
        /// </summary>
        internal static bool TryParse(string[] args, out float radius, out bool all)
        {
            radius = 30f;
            all = false;
            if (args.Length < 2 || args.Length > 4) return false;
            if (args.Length >= 3)
            {
                if (string.Equals(args[2], "all", StringComparison.OrdinalIgnoreCase))
                    all = true;
                else if (!float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out radius) ||
                    float.IsNaN(radius) || float.IsInfinity(radius) || radius < 1f || radius > 100f)
                    return false;
            }
            if (args.Length == 4)
            {
                if (all || !string.Equals(args[3], "all", StringComparison.OrdinalIgnoreCase)) return false;
                all = true;
            }
            return true;
        }

        /// <summary>
        /// "all" may appear once at index 2 or 3, and a number is accepted only at index 2, up to
        /// 1000. ["x","y","all","200"] fails because its number is at index 3. A failed parse
        /// leaves radius 0, but the method then returns false.
        /// </summary>
        internal static bool TryParseLegacy(string[] args, out float radius, out bool all)
        {
            radius = 30f;
            all = false;
            if (args.Length < 2 || args.Length > 4) return false;
            for (int i = 2; i < args.Length; i++)
            {
                if (string.Equals(args[i], "all", StringComparison.OrdinalIgnoreCase))
                {
                    if (all) return false;
                    all = true;
                    continue;
                }
                if (i != 2 || !float.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out radius) ||
                    float.IsNaN(radius) || float.IsInfinity(radius) || radius < 1f || radius > MaximumLegacyRadius)
                    return false;
            }
            return true;
        }
    }

    internal sealed class LoadedObjectScanSummary
    {
        private sealed class Entry
        {
            internal int Count;
            internal float Nearest;
            internal bool Configured;
        }
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        internal int TotalObjects { get; private set; }
        internal int ExaminedObjects { get; set; }
        internal bool Capped { get; set; }

        internal void Add(string name, float distance, bool configured)
        {
            // Blank names and negative or non-finite distances are dropped without being counted
            // in TotalObjects.
            if (string.IsNullOrWhiteSpace(name) || float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f)
                return;
            if (!_entries.TryGetValue(name, out var entry))
                _entries[name] = entry = new Entry { Nearest = distance };
            entry.Count++;
            entry.Nearest = Math.Min(entry.Nearest, distance);
            // Duplicates of one ID are marked configured if any of them was.
            entry.Configured |= configured;
            TotalObjects++;
        }

        internal string Render(float radius, bool all, int maxLines = 80)
        {
            string header = "loaded object ID scan (" + (all ? "all scene objects" : "root/networked objects") +
                ", radius " + radius.ToString("F1", CultureInfo.InvariantCulture) + "m): " +
                $"{TotalObjects} matched, {_entries.Count} distinct, {ExaminedObjects} examined" +
                (Capped ? " [INCOMPLETE: scan cap reached]" : "") +
                ". This lists loaded scene objects ONLY, not unexplored/remote zones.";
            // Nearest distance first, with ties broken by ordinal ID order. Carriage returns and
            // newlines in IDs become spaces so each entry stays on one line.
            var lines = _entries.OrderBy(kv => kv.Value.Nearest)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(Math.Max(0, maxLines))
                .Select(kv => $"{kv.Key.Replace('\r', ' ').Replace('\n', ' ')}: count={kv.Value.Count}, " +
                    "nearest=" + kv.Value.Nearest.ToString("F1", CultureInfo.InvariantCulture) + "m, " +
                    (kv.Value.Configured ? "configured" : "NOT configured"));
            // A negative maxLines acts as 0 here and in Take, so every entry counts as omitted.
            int omitted = Math.Max(0, _entries.Count - Math.Max(0, maxLines));
            return header + "\n" + string.Join("\n", lines) +
                (omitted > 0 ? $"\n... {omitted} farther IDs omitted; narrow the radius to see more." : "");
        }
    }

    internal static class LoadedObjectSceneScanner
    {
        internal const int MaximumNearbyCandidates = 20000;

        internal static LoadedObjectScanSummary Scan(IEnumerable<GameObject> objects, Vector3 center,
            Transform playerTransform, float radius, bool includeChildren,
            Func<string, string> parseId, Func<string, bool> isConfigured)
        {
            var summary = new LoadedObjectScanSummary();
            foreach (var gameObject in objects)
            {
                // Skips destroyed objects, the player and anything under it, and UI objects with a
                // RectTransform.
                if (!gameObject || gameObject.transform == playerTransform ||
                    gameObject.transform.IsChildOf(playerTransform) || gameObject.transform is RectTransform)
                    continue;
                float distance = Vector3.Distance(center, gameObject.transform.position);
                // NaN distances are skipped, and a distance exactly equal to the radius is kept.
                if (float.IsNaN(distance) || distance > radius) continue;
                // Without includeChildren, only root objects and children carrying a ZNetView are
                // kept.
                if (!includeChildren && gameObject.transform.parent != null && !gameObject.GetComponent<ZNetView>())
                    continue;
                // Counts objects that passed the filters. The first one over the cap sets Capped
                // and is not added, so ExaminedObjects ends one above the cap.
                if (++summary.ExaminedObjects > MaximumNearbyCandidates)
                {
                    summary.Capped = true;
                    break;
                }
                // A blank parsed ID is still counted as examined, but Add drops it.
                string id = parseId(gameObject.name);
                summary.Add(id, distance, isConfigured(id));
            }
            return summary;
        }
    }
}
