/*
 * Works out the map discovery radius for the local player, and keeps a short-lived copy of the
 * explore radius reported by the game's minimap. TryGetEffectiveRadius selects a provider from the
 * configured source through SelectProvider, falls back to the config provider when that fails,
 * scales the result by the plugin's multiplier, and caches it for half a second.
 * TryGetCurrentRadius and IsWithinDiscoveryRadius both read through that cache, and the cache
 * stores failures as well as successes. CaptureGameExploreRadius stores a separate radius that
 * HasCapturedGameRadius treats as fresh for three seconds. Logging is throttled, so a line is
 * written only when the provider changes or the radius moves noticeably.
 */
using AutoMapPins.Compat;
using System;
using System.Globalization;

namespace AutoMapPins.Discovery
{
    internal static class DiscoveryRadiusService
    {
        /// <summary>
        /// Results are reused for this many seconds of Time.time, so the providers are queried at
        /// most about twice a second through TryGetEffectiveRadius.
        /// </summary>
        private const float RadiusCacheDurationSeconds = 0.5f;
        private static readonly IDiscoveryRadiusProvider GameRadiusProvider = new GameExploreRadiusProvider();
        private static readonly IDiscoveryRadiusProvider ConfigProvider = new ConfigDiscoveryRadiusProvider();
        private static readonly IDiscoveryRadiusProvider AdvizeCartographySkillProvider = new AdvizeCartographySkillRadiusProvider();
        private static readonly IDiscoveryRadiusProvider SearicaExplorersVisionProvider = new SearicaExplorersVisionRadiusProvider();
        private static readonly IDiscoveryRadiusProvider SmoothbrainExplorationProvider = new SmoothbrainExplorationRadiusProvider();
        private static readonly IDiscoveryRadiusProvider SmoothbrainSailingProvider = new SmoothbrainSailingRadiusProvider();
        private static readonly IDiscoveryRadiusProvider Blacks7arExplorerProvider = new Blacks7arExplorerRadiusProvider();
        private static readonly IDiscoveryRadiusProvider ReflectionProvider = new ReflectionDiscoveryRadiusProvider();
        /// <summary>
        /// _lastProviderName and _lastLoggedRadius only throttle logging; -1 means nothing has been
        /// logged yet, so the first successful lookup is always logged.
        /// </summary>
        private static string _lastProviderName = "";
        private static float _lastLoggedRadius = -1f;
        /// <summary>
        /// -1 marks an empty cache. Every uncached return from TryGetEffectiveRadius stamps it,
        /// including the failure paths.
        /// </summary>
        private static float _cacheTimestamp = -1f;
        private const float CapturedRadiusFreshnessSeconds = 3.0f;
        private static float _capturedGameRadius;
        /// <summary>
        /// The timestamp stays -1 until the first capture, which keeps HasCapturedGameRadius false
        /// before then.
        /// </summary>
        private static float _capturedGameRadiusTimestamp = -1f;
        private static float _cachedRadius;
        private static bool _cachedRadiusValid;

        internal static bool IsAttachedToShip(Player player)
            => player.IsAttached() && player.IsAttachedToShip();

        // Last explore radius captured from the game's minimap flow.
        // Valid only briefly after capture.
        internal static bool HasCapturedGameRadius => _capturedGameRadiusTimestamp >= 0f
            && (UnityEngine.Time.time - _capturedGameRadiusTimestamp) < CapturedRadiusFreshnessSeconds;

        /// <summary>
        /// Returns 0 once the capture is stale, although _capturedGameRadius keeps the old value,
        /// which GetDebugBreakdown prints directly.
        /// </summary>
        internal static float CapturedGameRadius => HasCapturedGameRadius ? _capturedGameRadius : 0f;

        internal static void CaptureGameExploreRadius(UnityEngine.Vector3 center, float radius)
        {
            // Only captures when the given center lies at the local player's position.
            var player = Player.m_localPlayer;
            // Rejects zero, negative, NaN and infinite radii, and does nothing without a local
            // player.
            if (player == null || !IsPositiveFinite(radius)) return;
            var offset = Utils.DistanceXZ(center, player.transform.position);
            // A center more than 1 m away from the player in the XZ plane is ignored, so explore
            // calls centered elsewhere cannot overwrite the player's radius.
            if (float.IsNaN(offset) || float.IsInfinity(offset) || offset > 1f) return;
            _capturedGameRadius = radius;
            _capturedGameRadiusTimestamp = UnityEngine.Time.time;
        }

        /// <summary>
        /// Gives radius 0 and false when there is no local player. Otherwise the cached effective
        /// radius is returned.
        /// </summary>
        internal static bool TryGetCurrentRadius(out float radius)
        {
            var player = Player.m_localPlayer;
            if (player)
                return TryGetEffectiveRadius(player, out radius);

            radius = 0f;
            return false;
        }

        internal static bool IsWithinDiscoveryRadius(UnityEngine.Vector3 position)
        {
            var player = Player.m_localPlayer;
            if (!player) return false;
            if (!TryGetEffectiveRadius(player, out float radius)) return false;

            // Compares in the XZ plane only, so height is ignored. A position exactly on the
            // radius counts as inside.
            return Utils.DistanceXZ(player.transform.position, position) <= radius;
        }

        internal static void LogActiveProvider()
        {
            var player = Player.m_localPlayer;
            // SelectProvider does not read its player argument, so the provider name can still be
            // logged when no local player exists.
            var provider = SelectProvider(player);
            AutoMapPinsPlugin.Log.LogInfo("map discovery radius provider: " + provider.Name);
        }

        internal static string GetDebugBreakdown()
        {
            var player = Player.m_localPlayer;
            if (!player) return "no local player found, join a world first";

            var provider = SelectProvider(player);
            // The provider is queried directly and bypasses the cache, while currentOk goes
            // through the 0.5 s cache. The raw and effective values can therefore come from
            // different moments.
            bool providerOk = provider.TryGetRadius(player, out float providerRadius);
            bool currentOk = TryGetCurrentRadius(out float currentRadius);
            // Placeholder {12} sits in the second line but is the last argument, currentOk.
            // Indices must match argument positions, not the order in the text.
            return string.Format(CultureInfo.InvariantCulture,
                "provider: {0} (success: {1})" +
                "\nraw provider radius: {2:F1}, AMP radius multiplier: {3:F2}, effective radius: {4:F1} (valid: {12}, cached up to 0.5s)" +
                "\nprovider breakdown: {5}" +
                "\ncaptured game explore radius: {6:F1} (fresh: {7})" +
                "\nMinimap.m_exploreRadius: {8:F1}" +
                "\nplayer IsAttached: {9}, IsAttachedToShip: {10}" +
                "\nMinimap.IsExplored reflection available: {11}",
                provider.Name, providerOk, providerRadius,
                AutoMapPinsPlugin.DiscoveryRadiusMultiplier.Value, currentRadius,
                provider.LastDebugInfo ?? "n/a",
                _capturedGameRadius, HasCapturedGameRadius,
                Minimap.instance ? Minimap.instance.m_exploreRadius : -1f,
                player.IsAttached(), player.IsAttachedToShip(),
                Model.PinComponent.IsExploredReflectionAvailable,
                currentOk);
        }

        /// <summary>
        /// Uses the cache while it is younger than 0.5 s. Otherwise it tries the selected provider,
        /// then the config provider, applies the multiplier, logs if needed, and caches the
        /// outcome. Any result that is not positive and finite ends as radius 0 and false.
        /// </summary>
        private static bool TryGetEffectiveRadius(Player player, out float radius)
        {
            // A cached failure is returned as false with radius 0 until the window expires, so a
            // broken provider is not retried every call.
            if (_cacheTimestamp >= 0f && UnityEngine.Time.time - _cacheTimestamp < RadiusCacheDurationSeconds)
            {
                radius = _cachedRadius;
                return _cachedRadiusValid;
            }
            var provider = SelectProvider(player);
            // If the selected provider already is ConfigProvider and fails, it is queried a second
            // time here with the same outcome.
            if (!provider.TryGetRadius(player, out radius) || !IsPositiveFinite(radius))
            {
                provider = ConfigProvider;
                if (!provider.TryGetRadius(player, out radius) || !IsPositiveFinite(radius))
                {
                    radius = 0f;
                    _cachedRadius = 0f;
                    _cachedRadiusValid = false;
                    _cacheTimestamp = UnityEngine.Time.time;
                    return false;
                }
            }

            float multiplier = AutoMapPinsPlugin.DiscoveryRadiusMultiplier.Value;
            // For example, a raw 100 with multiplier 1.5 gives 150. A multiplier of 0, a negative
            // one or NaN gives 0, which the next check turns into a cached failure.
            radius = IsPositiveFinite(multiplier) ? radius * multiplier : 0f;
            if (!IsPositiveFinite(radius))
            {
                radius = 0f;
                _cachedRadius = 0f;
                _cachedRadiusValid = false;
                _cacheTimestamp = UnityEngine.Time.time;
                return false;
            }

            // The threshold is the larger of 10 m and 10% of the last logged radius. After 100 is
            // logged, 111 is logged; after 300 is logged, 320 is not, because the threshold is 30.
            bool radiusChanged = _lastLoggedRadius < 0f ||
                Math.Abs(radius - _lastLoggedRadius) > Math.Max(10f, _lastLoggedRadius * 0.1f);
            if (_lastProviderName != provider.Name || radiusChanged)
            {
                var info = provider.LastDebugInfo != null ? " (" + provider.LastDebugInfo + ")" : "";
                AutoMapPinsPlugin.Log.LogInfo($"using map discovery radius provider '{provider.Name}' with radius '{radius}'{info}");
                _lastProviderName = provider.Name;
                _lastLoggedRadius = radius;
            }

            _cachedRadius = radius;
            // The earlier check already ensures radius is positive, so this stores true.
            _cachedRadiusValid = radius > 0f;
            _cacheTimestamp = UnityEngine.Time.time;
            return _cachedRadiusValid;
        }

        private static bool IsPositiveFinite(float value)
            => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// SpecificIntegration uses the reflection provider when it is available.
        /// AutoDetectSkillMod tries the game provider, then each skill-mod provider in the listed
        /// order, then reflection. ConfigOnly and any unlisted value use the config provider. Every
        /// path ends at ConfigProvider when nothing else is available.
        /// </summary>
        private static IDiscoveryRadiusProvider SelectProvider(Player player)
        {
            switch (AutoMapPinsPlugin.DiscoveryRadiusSource.Value)
            {
                case MapDiscoveryRadiusSource.SpecificIntegration:
                    return ReflectionProvider.IsAvailable() ? ReflectionProvider : ConfigProvider;
                case MapDiscoveryRadiusSource.AutoDetectSkillMod:
                    if (GameRadiusProvider.IsAvailable()) return GameRadiusProvider;
                    if (AdvizeCartographySkillProvider.IsAvailable()) return AdvizeCartographySkillProvider;
                    if (SearicaExplorersVisionProvider.IsAvailable()) return SearicaExplorersVisionProvider;
                    if (SmoothbrainExplorationProvider.IsAvailable()) return SmoothbrainExplorationProvider;
                    if (SmoothbrainSailingProvider.IsAvailable()) return SmoothbrainSailingProvider;
                    if (Blacks7arExplorerProvider.IsAvailable()) return Blacks7arExplorerProvider;
                    return ReflectionProvider.IsAvailable() ? ReflectionProvider : ConfigProvider;
                case MapDiscoveryRadiusSource.ConfigOnly:
                default:
                    return ConfigProvider;
            }
        }
    }
}
