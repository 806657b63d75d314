using System.Collections.Generic;

namespace AutoMapPins.Config
{
    /// <summary>
    /// The content of an icon YAML file: custom icons by name, and icons replacing the game's own
    /// by Minimap.PinType name.
    /// </summary>
    internal sealed class IconConfigFile
    {
        public Dictionary<string, CustomIconConfig> Icons { get; set; }
        public Dictionary<string, CustomIconConfig> VanillaOverrides { get; set; }
    }
}
