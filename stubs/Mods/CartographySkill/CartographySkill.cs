// Stand-in for another plug-in: the cartography skill mod (GUID advize.CartographySkill).
// AutoMapPins only checks that this GUID is loaded.
using BepInEx;

namespace CartographySkill
{
    [BepInPlugin("advize.CartographySkill", "CartographySkill", "1.0.0")]
    public class CartographySkill : BaseUnityPlugin
    {
    }
}
