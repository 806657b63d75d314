/*
 * Reports the game explore radius captured by DiscoveryRadiusService, and is available only after
 * a capture has happened.
 */
using AutoMapPins.Compat;
using UnityEngine;

namespace AutoMapPins.Discovery
{
    internal sealed class GameExploreRadiusProvider : IDiscoveryRadiusProvider
    {
        public string Name => "actual game explore radius (all mods included)";
        public string LastDebugInfo => null;

        public bool IsAvailable() => DiscoveryRadiusService.HasCapturedGameRadius;

        public bool TryGetRadius(Player player, out float radius)
        {
            // A captured value of zero or less counts as no radius.
            radius = DiscoveryRadiusService.CapturedGameRadius;
            return radius > 0f;
        }
    }
}
