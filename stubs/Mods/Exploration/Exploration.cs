// Stand-in for another plug-in: the Exploration skill mod (GUID org.bepinex.plugins.exploration).
// AutoMapPins reads its members by reflection: the radius setting, Skill.fromName and GetSkillFactor.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace Exploration
{
    [BepInPlugin("org.bepinex.plugins.exploration", "Exploration", "1.0.0")]
    public class Exploration : BaseUnityPlugin
    {
        // Percent added to the explore radius at skill level 100.
        private static ConfigEntry<int> explorationRadiusIncrease;

        private void Awake() => explorationRadiusIncrease = Config.Bind("General", "Exploration radius increase", 50, "Percent added to the explore radius at skill level 100");
    }
}

namespace SkillManager
{
    public class Skill
    {
        // A custom skill's type is its name's stable hash.
        public static Skills.SkillType fromName(string name) => (Skills.SkillType)Math.Abs(name.GetStableHashCode());
    }

    public static class SkillExtensions
    {
        public static float GetSkillFactor(this Character character, string name) => (character as Player).GetSkillLevel(Skill.fromName(name)) / 100f;
    }
}
