// Stand-in for another plug-in: the Sailing skill mod (GUID org.bepinex.plugins.sailing).
// AutoMapPins reads its radius setting and its own GetSkillFactor by reflection.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace Sailing
{
    [BepInPlugin("org.bepinex.plugins.sailing", "Sailing", "1.0.0")]
    public class Sailing : BaseUnityPlugin
    {
        // Factor added to the explore radius per skill factor (level / 100) while on a ship.
        private static ConfigEntry<float> explorationRadiusIncrease;

        private void Awake() => explorationRadiusIncrease = Config.Bind("General", "Exploration radius increase", 0.5f, "Factor added to the explore radius at skill level 100 while on a ship");
    }
}

namespace SkillManager
{
    public static class SkillExtensions
    {
        // A custom skill's type is its name's stable hash.
        public static float GetSkillFactor(this Character character, string name) => (character as Player).GetSkillLevel((Skills.SkillType)Math.Abs(name.GetStableHashCode())) / 100f;
    }
}
