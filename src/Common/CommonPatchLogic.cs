/*
 * Adds one PinComponent to a spawned object when it is not above MaxDetectionHeight and its
 * internal name has a configured pin whose IsActive is true; null counts as inactive. With the
 * default limit of 1000, an object at y 1200 gets no pin.
 */
using AutoMapPins.Data;
using AutoMapPins.Model;
using UnityEngine;

namespace AutoMapPins.Common
{
    internal static class CommonPatchLogic
    {
        internal static void Patch(GameObject gameObject)
        {
            if (gameObject.transform.position.y > AutoMapPinsPlugin.MaxDetectionHeight.Value) return;
            if (!Registry.ConfiguredPins.TryGetValue(gameObject.name.ParseInternalName(), out var config) ||
                config.IsActive != true) return;
            // One component per object, also when a regrown pickable is patched again.
            if (!gameObject.TryGetComponent<PinComponent>(out _)) gameObject.AddComponent<PinComponent>();
        }
    }
}
