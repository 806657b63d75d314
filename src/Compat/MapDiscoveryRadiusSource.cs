/*
 * Where the discovery radius comes from.
 */
namespace AutoMapPins.Compat
{
    public enum MapDiscoveryRadiusSource
    {
        ConfigOnly,
        AutoDetectSkillMod,
        SpecificIntegration
    }
}
