namespace AutoMapPins.Discovery
{
    internal interface IDiscoveryRadiusProvider
    {
        string Name { get; }
        /// <summary>
        /// How the last radius was worked out, or null when the provider has nothing to add.
        /// </summary>
        string? LastDebugInfo { get; }
        bool IsAvailable();
        bool TryGetRadius(Player player, out float radius);
    }
}
