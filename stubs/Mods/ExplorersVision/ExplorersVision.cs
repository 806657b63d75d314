// Stand-in for another plug-in: the explorer's vision mod (GUID Searica.Valheim.ExplorersVision).
// AutoMapPins calls MapRadiusPatches.GetExploreRadius by reflection.
using BepInEx;
using BepInEx.Configuration;

namespace ExplorersVision
{
    [BepInPlugin("Searica.Valheim.ExplorersVision", "ExplorersVision", "1.0.0")]
    public class ExplorersVision : BaseUnityPlugin
    {
        // Metres added to the explore radius per level of the Run skill.
        internal static ConfigEntry<float> radiusPerRunLevel;

        private void Awake() => radiusPerRunLevel = Config.Bind("General", "Radius per Run level", 1f, "Metres added to the explore radius per level of the Run skill");
    }
}

namespace ExplorersVision.Patches
{
    internal static class MapRadiusPatches
    {
        private static float GetExploreRadius(Player player) => Minimap.instance.m_exploreRadius + player.GetSkillLevel(Skills.SkillType.Run) * ExplorersVision.radiusPerRunLevel.Value;
    }
}
