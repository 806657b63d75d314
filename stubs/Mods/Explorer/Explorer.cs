// Stand-in for another plug-in: the Explorer skill mod (GUID blacks7ar.Explorer).
// AutoMapPins reads _increasePerLevel and GetSkillFactor(character, "Explorer") by reflection.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace Explorer
{
    [BepInPlugin("blacks7ar.Explorer", "Explorer", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // Times the explore radius added at skill level 100.
        public static ConfigEntry<int> _increasePerLevel;

        private void Awake() => _increasePerLevel = Config.Bind("General", "Increase per level", 1, "Times the explore radius added at skill level 100");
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
