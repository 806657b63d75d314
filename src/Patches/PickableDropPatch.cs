/*
 * Harmony postfix on Pickable.SetPicked that keeps a pickable's pin in step with its picked state:
 * becoming picked destroys its PinComponent, and becoming unpicked runs CommonPatchLogic.Patch on
 * it again.
 */
using AutoMapPins.Common;
using AutoMapPins.Model;
using HarmonyLib;
using JetBrains.Annotations;

namespace AutoMapPins.Patches
{
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.SetPicked))]
    public class PickableDropPatch
    {
        [UsedImplicitly]
        private static void Postfix(ref Pickable __instance, bool picked)
        {
            var pickableGameObject = __instance.gameObject;

            // Objects above the configured height are skipped in both directions, so they are
            // neither pinned nor unpinned here.
            if (pickableGameObject.transform.position.y > AutoMapPinsPlugin.MaxDetectionHeight.Value)
            {
                return;
            }

            if (picked)
            {
                if (pickableGameObject.TryGetComponent<PinComponent>(out var pinComponent))
                {
                    UnityEngine.Object.Destroy(pinComponent);
                }
            }
            else
            {
                CommonPatchLogic.Patch(pickableGameObject);
            }
        }
    }
}
