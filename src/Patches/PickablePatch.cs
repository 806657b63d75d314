/*
 * Harmony postfix on Pickable.Awake that passes each pickable not already picked to
 * CommonPatchLogic.Patch, reading the private m_picked field.
 */
using AutoMapPins.Common;
using AutoMapPins.Model;
using HarmonyLib;
using JetBrains.Annotations;

namespace AutoMapPins.Patches
{
    [HarmonyPatch(typeof(Pickable), "Awake")]
    internal class PickablePatch
    {
        [UsedImplicitly]
        [HarmonyPriority(Priority.High)]
        private static void Postfix(ref Pickable __instance)
        {
            if (!PickedRef(__instance))
            {
                CommonPatchLogic.Patch(__instance.gameObject);
            }
        }

        /// <summary>
        /// Built once when the class is initialized, so each Awake reads the field without a new
        /// reflection lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, bool> PickedRef = AccessTools.FieldRefAccess<Pickable, bool>("m_picked");
    }
}
