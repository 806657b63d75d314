using System.Collections.Generic;
using AutoMapPins.Data;
using AutoMapPins.Discovery;
using AutoMapPins.Icons;
using AutoMapPins.Model;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace AutoMapPins.Patches
{
    /// <summary>
    /// The pins this plug-in placed on the minimap, by object. Loaded objects and generated-zone
    /// scans share one pin per object.
    /// </summary>
    internal static class MinimapPatch
    {
        private static readonly Dictionary<PositionedObject, MapPin> Pins = new Dictionary<PositionedObject, MapPin>();
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MinimapPinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// Returns the recorded pin while the minimap holds it, else adds one when the object's pin
        /// is configured, active and unlocked; null otherwise.
        /// </summary>
        internal static MapPin UpsertDistantPin(PositionedObject key)
        {
            if (Pins.TryGetValue(key, out var existing))
            {
                if (ContainsDistantPin(existing)) return existing;
                Pins.Remove(key);
            }
            if (!Registry.ConfiguredPins.TryGetValue(key.ObjectName, out var config) || config.IsActive != true ||
                !ExplorationSkillGate.IsUnlocked(config)) return null;
            var pinData = Minimap.instance.AddPin(key.ObjectPosition, Minimap.PinType.Icon3, config.Name,
                save: config.IsPermanent == true, isChecked: false);
            pinData.m_icon = Assets.GetPinSprite(config.Icon);
            var pin = new MapPin { Config = config, PinData = pinData };
            Pins[key] = pin;
            return pin;
        }

        internal static bool ContainsDistantPin(MapPin pin)
            => MinimapPinsRef(Minimap.instance).Contains(pin.PinData);

        internal static void RemoveDistantPin(MapPin pin)
        {
            // The minimap can be gone first when the world closes.
            if (Minimap.instance) Minimap.instance.RemovePin(pin.PinData);
            // A newer pin recorded for the same object is kept.
            foreach (var recorded in Pins)
            {
                if (recorded.Value != pin) continue;
                Pins.Remove(recorded.Key);
                break;
            }
        }

        internal static void UpdatePins()
        {
            foreach (var pin in Pins.Values)
            {
                pin.PinData.m_icon = Assets.GetPinSprite(pin.Config.Icon);
                pin.PinData.m_name = pin.Config.Name;
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), "Explore", typeof(Vector3), typeof(float))]
    internal class MinimapExplorePatch
    {
        [UsedImplicitly]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Vector3 p, float radius) => DiscoveryRadiusService.CaptureGameExploreRadius(p, radius);
    }
}
