/*
 * Pairs a pin's configuration with the minimap pin shown for it.
 */
using AutoMapPins.Data.Config;

namespace AutoMapPins.Model
{
    internal class MapPin
    {
        internal Pin Config;
        internal Minimap.PinData PinData;
    }
}
