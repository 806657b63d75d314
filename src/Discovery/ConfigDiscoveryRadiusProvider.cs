/*
 * Always-available discovery radius provider that reads the plugin's fallback config value.
 */
using System;

namespace AutoMapPins.Discovery
{
    internal sealed class ConfigDiscoveryRadiusProvider : IDiscoveryRadiusProvider
    {
        public string Name => "AutoMapPins config fallback";
        public string LastDebugInfo => null;
        public bool IsAvailable() => true;

        public bool TryGetRadius(Player player, out float radius)
        {
            // A negative setting is clamped to 0, and a radius of 0 makes this return false.
            radius = Math.Max(0f, AutoMapPinsPlugin.FallbackDiscoveryRadius.Value);
            return radius > 0f;
        }
    }
}
