/*
 * Several providers each work out the player's map-exploration radius from a different skill mod,
 * detected through the BepInEx Chainloader plugin table and read through reflection. Each one
 * pairs IsAvailable, which checks that its plugin is loaded (and, for the named mods, that
 * Minimap.instance exists), with TryGetRadius, which returns false instead of throwing and logs at
 * most one runtime warning per provider instance. Three of them scale
 * Minimap.instance.m_exploreRadius by a skill-based multiplier, one returns that field unchanged,
 * one calls the mod's own radius method, and one reads whatever member the configuration names.
 * Each class has its own copies of the FindType, logging and skill helpers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace AutoMapPins.Discovery;

/// <summary>
/// Reads the radius from a type and member named in the plugin's configuration, for skill mods with
/// no dedicated provider.
/// </summary>
internal sealed class ReflectionDiscoveryRadiusProvider : IDiscoveryRadiusProvider
{
    /// <summary>
    /// Availability and runtime warnings use separate flags, so a logged availability problem does
    /// not hide a later runtime failure, and the reverse.
    /// </summary>
    private bool _availabilityWarningLogged;
    private bool _runtimeWarningLogged;

    public string Name => "reflection skill-mod discovery radius provider";
    public string? LastDebugInfo => null;

    /// <summary>
    /// Blank configuration values return false without a warning. The member name is only checked
    /// for blankness here; whether such a member exists is found out in TryGetRadius.
    /// </summary>
    public bool IsAvailable()
    {
        var pluginGuid = AutoMapPinsPlugin.SkillRadiusPluginGuid.Value.Trim();
        var typeName = AutoMapPinsPlugin.SkillRadiusTypeName.Value.Trim();
        var memberName = AutoMapPinsPlugin.SkillRadiusMemberName.Value.Trim();
        if (string.IsNullOrWhiteSpace(pluginGuid) || string.IsNullOrWhiteSpace(typeName) || string.IsNullOrWhiteSpace(memberName))
        {
            return false;
        }
        if (!Chainloader.PluginInfos.ContainsKey(pluginGuid))
        {
            LogAvailabilityWarningOnce($"configured skill-radius plugin '{pluginGuid}' is not loaded");
            return false;
        }
        if (FindType(typeName) == null)
        {
            LogAvailabilityWarningOnce($"configured skill-radius type '{typeName}' was not found");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Tries a property, then a field, then every method with the configured name, in that order,
    /// and stops at the first that yields a positive number. All lookups are repeated on every
    /// call.
    /// </summary>
    public bool TryGetRadius(Player player, out float radius)
    {
        radius = 0;
        try
        {
            var type = FindType(AutoMapPinsPlugin.SkillRadiusTypeName.Value.Trim());
            if (type == null) return false;
            var memberName = AutoMapPinsPlugin.SkillRadiusMemberName.Value.Trim();
            // Null unless the plugin's main object is itself of the configured type. Reading an
            // instance member with a null target throws, which is caught below and logged as a
            // runtime warning.
            var instance = ResolvePluginInstance(type);

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var property = type.GetProperty(memberName, flags);
            if (property != null)
            {
                var getter = property.GetGetMethod(true);
                // A property that converts to zero or a negative value does not end the search;
                // control falls through to the field and method checks.
                if (TryConvertRadius(property.GetValue(getter?.IsStatic == true ? null : instance), out radius))
                {
                    return true;
                }
            }

            var field = type.GetField(memberName, flags);
            if (field != null && TryConvertRadius(field.GetValue(field.IsStatic ? null : instance), out radius))
            {
                return true;
            }

            // Some mods expose the radius as a zero-arg or Player-arg method rather than a property.
            foreach (var method in type.GetMethods(flags).Where(method => method.Name == memberName))
            {
                var parameters = method.GetParameters();
                // Only parameterless methods and single-parameter methods whose parameter type
                // accepts a Player (Player itself or a base such as object) are invoked; other
                // overloads get null and are skipped.
                var args = parameters.Length switch
                {
                    0 => Array.Empty<object?>(),
                    1 when parameters[0].ParameterType.IsAssignableFrom(typeof(Player)) => new object[] { player },
                    _ => null
                };
                if (args != null && TryConvertRadius(method.Invoke(method.IsStatic ? null : instance, args), out radius))
                {
                    return true;
                }
            }

            // Reached when nothing with the name exists or every match returned a non-numeric or
            // non-positive value.
            LogRuntimeWarningOnce($"configured skill-radius member '{memberName}' did not return a numeric radius");
            return false;
        }
        catch (Exception ex)
        {
            LogRuntimeWarningOnce($"failed reading skill-mod discovery radius: {ex.GetBaseException().Message}");
            return false;
        }
    }

    /// <summary>
    /// The name must be namespace-qualified and carry no assembly name. If several loaded
    /// assemblies define it, the first in GetAssemblies order wins.
    /// </summary>
    private static Type? FindType(string typeName) => AppDomain.CurrentDomain
        .GetAssemblies()
        .Select(assembly => assembly.GetType(typeName, throwOnError: false))
        .FirstOrDefault(type => type != null);

    /// <summary>
    /// Looks the plugin up again by its configured GUID on each call, so a GUID change is picked up
    /// without caching.
    /// </summary>
    private static object? ResolvePluginInstance(Type type)
    {
        var pluginGuid = AutoMapPinsPlugin.SkillRadiusPluginGuid.Value.Trim();
        if (!Chainloader.PluginInfos.TryGetValue(pluginGuid, out var pluginInfo)) return null;
        var instance = pluginInfo.Instance;
        return instance == null || !type.IsInstanceOfType(instance) ? null : instance;
    }

    /// <summary>
    /// Accepts only boxed float, double, int or long; anything else, such as a string or decimal,
    /// fails. Example: a double 42.5 gives 42.5f and true, an int 0 gives 0 and false.
    /// </summary>
    private static bool TryConvertRadius(object? value, out float radius)
    {
        radius = 0;
        var parsed = value switch
        {
            float number => number,
            double number => (float)number,
            int number => number,
            long number => number,
            _ => (float?) null
        };
        if (!parsed.HasValue) return false;
        radius = parsed.Value;
        return radius > 0;
    }

    /// <summary>
    /// Logs only the first availability warning per instance, so calling IsAvailable repeatedly
    /// does not flood the log.
    /// </summary>
    private void LogAvailabilityWarningOnce(string message)
    {
        if (_availabilityWarningLogged) return;
        AutoMapPinsPlugin.Log.LogWarning(message);
        _availabilityWarningLogged = true;
    }

    /// <summary>
    /// Same once-only rule for failures while reading the radius.
    /// </summary>
    private void LogRuntimeWarningOnce(string message)
    {
        if (_runtimeWarningLogged) return;
        AutoMapPinsPlugin.Log.LogWarning(message);
        _runtimeWarningLogged = true;
    }
}

/// <summary>
/// Returns the game's Minimap.instance.m_exploreRadius unchanged once the Advize plugin is loaded;
/// no skill math is done here.
/// </summary>
internal sealed class AdvizeCartographySkillRadiusProvider : IDiscoveryRadiusProvider
{
    private const string PluginGuid = "advize.CartographySkill";
    public string Name => "Advize CartographySkill";
    public string? LastDebugInfo => null;

    public bool IsAvailable() => Chainloader.PluginInfos.ContainsKey(PluginGuid) && Minimap.instance != null;

    public bool TryGetRadius(Player player, out float radius)
    {
        radius = 0;

        // IsAvailable is checked again because TryGetRadius dereferences Minimap.instance, which
        // may not exist yet.
        if (!IsAvailable())
        {
            return false;
        }

        radius = Minimap.instance.m_exploreRadius;
        return radius > 0;
    }
}

/// <summary>
/// Asks the ExplorersVision mod for the radius by calling its non-public static
/// GetExploreRadius(player) method.
/// </summary>
internal sealed class SearicaExplorersVisionRadiusProvider : IDiscoveryRadiusProvider
{
    private const string PluginGuid = "Searica.Valheim.ExplorersVision";
    private bool _runtimeWarningLogged;

    public string Name => "Searica ExplorersVision";
    public string? LastDebugInfo => null;

    public bool IsAvailable() => Chainloader.PluginInfos.ContainsKey(PluginGuid) && Minimap.instance != null;

    public bool TryGetRadius(Player player, out float radius)
    {
        radius = 0;

        if (!IsAvailable())
        {
            return false;
        }

        try
        {
            var patchType = FindType("ExplorersVision.Patches.MapRadiusPatches");
            var getRadiusMethod = patchType?.GetMethod("GetExploreRadius", BindingFlags.NonPublic | BindingFlags.Static);
            // A missing type or method, or a result that is not a boxed float, returns false
            // without a warning. Exceptions thrown inside the mod's method arrive wrapped by
            // Invoke; GetBaseException in the catch unwraps them for the log.
            if (getRadiusMethod?.Invoke(null, new object?[] { player }) is not float totalRadius)
            {
                return false;
            }

            // Negative results are clamped to zero, so they end as false through the positive
            // check.
            radius = Math.Max(0f, totalRadius);
            return radius > 0;
        }
        catch (Exception ex)
        {
            LogRuntimeWarningOnce($"failed reading Searica ExplorersVision discovery radius: {ex.GetBaseException().Message}");
            return false;
        }
    }

    private static Type? FindType(string typeName) => AppDomain.CurrentDomain
        .GetAssemblies()
        .Select(assembly => assembly.GetType(typeName, throwOnError: false))
        .FirstOrDefault(type => type != null);

    private void LogRuntimeWarningOnce(string message)
    {
        if (_runtimeWarningLogged)
        {
            return;
        }

        AutoMapPinsPlugin.Log.LogWarning(message);
        _runtimeWarningLogged = true;
    }
}

/// <summary>
/// Scales the game's base radius by the Explorer mod's per-level setting and the player's Explorer
/// skill factor.
/// </summary>
internal sealed class Blacks7arExplorerRadiusProvider : IDiscoveryRadiusProvider
{
    private const string PluginGuid = "blacks7ar.Explorer";
    private const string SkillName = "Explorer";
    private bool _runtimeWarningLogged;

    public string Name => "blacks7ar Explorer";
    public string? LastDebugInfo => null;

    public bool IsAvailable() => Chainloader.PluginInfos.ContainsKey(PluginGuid) && Minimap.instance != null;

    public bool TryGetRadius(Player player, out float radius)
    {
        radius = 0;

        if (!IsAvailable())
        {
            return false;
        }

        try
        {
            // Both the config value and the skill factor must be read; either failing returns
            // false with no warning.
            if (!TryGetExplorerIncreasePerLevel(out var increasePerLevel))
            {
                return false;
            }

            if (!TryGetExplorerSkillFactor(player, out var skillFactor))
            {
                return false;
            }

            // Example: base 100, skill factor 0.5, increase per level 2 gives 100 * (0.5 * 2 + 1)
            // = 200.
            radius = Minimap.instance.m_exploreRadius * ((skillFactor * increasePerLevel) + 1f);
            return radius > 0;
        }
        catch (Exception ex)
        {
            LogRuntimeWarningOnce($"failed reading blacks7ar Explorer discovery radius: {ex.GetBaseException().Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads the public static field _increasePerLevel on Explorer.Plugin and then that object's
    /// Value property, which must box an int; negatives are clamped to zero.
    /// </summary>
    private static bool TryGetExplorerIncreasePerLevel(out int increasePerLevel)
    {
        increasePerLevel = 0;
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
        var pluginType = FindType("Explorer.Plugin");
        var configField = pluginType?.GetField("_increasePerLevel", flags);
        var configEntry = configField?.GetValue(null);
        var valueProperty = configEntry?.GetType().GetProperty("Value");
        if (valueProperty?.GetValue(configEntry) is int value)
        {
            increasePerLevel = Math.Max(0, value);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Searches every loaded assembly for SkillManager.SkillExtensions and picks the static
    /// GetSkillFactor whose first parameter accepts a Character and whose second is a string, then
    /// calls it with the Explorer skill name.
    /// </summary>
    private static bool TryGetExplorerSkillFactor(Player player, out float skillFactor)
    {
        skillFactor = 0f;
        var extensionsType = FindType("SkillManager.SkillExtensions");
        var getSkillFactor = extensionsType?.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(candidate =>
            {
                if (candidate.Name != "GetSkillFactor")
                {
                    return false;
                }

                var parameters = candidate.GetParameters();
                return parameters.Length == 2
                    && parameters[0].ParameterType.IsAssignableFrom(typeof(Character))
                    && parameters[1].ParameterType == typeof(string);
            });

        if (getSkillFactor?.Invoke(null, new object[] { player, SkillName }) is not float value)
        {
            return false;
        }

        skillFactor = Math.Max(0f, value);
        return true;
    }

    private static Type? FindType(string typeName) => AppDomain.CurrentDomain
        .GetAssemblies()
        .Select(assembly => assembly.GetType(typeName, throwOnError: false))
        .FirstOrDefault(type => type != null);

    private void LogRuntimeWarningOnce(string message)
    {
        if (_runtimeWarningLogged)
        {
            return;
        }

        AutoMapPinsPlugin.Log.LogWarning(message);
        _runtimeWarningLogged = true;
    }
}

/// <summary>
/// Scales the base radius by the Exploration skill and, while the player is attached to a ship and
/// the Sailing mod is loaded, by the Sailing skill as well.
/// </summary>
internal sealed class SmoothbrainExplorationRadiusProvider : IDiscoveryRadiusProvider
{
    private const string PluginGuid = "org.bepinex.plugins.exploration";
    private const string SkillName = "Exploration";
    private bool _runtimeWarningLogged;

    public string Name => "Smoothbrain Exploration";
    public string? LastDebugInfo { get; private set; }

    public bool IsAvailable() => Chainloader.PluginInfos.ContainsKey(PluginGuid) && Minimap.instance != null;

    public bool TryGetRadius(Player player, out float radius)
    {
        radius = 0;
        // Cleared on every call so debug text from an earlier success does not survive a later
        // failure.
        LastDebugInfo = null;

        if (!IsAvailable())
        {
            return false;
        }

        try
        {
            var pluginType = FindType("Exploration.Exploration");
            if (!TryGetConfigValue<int>(pluginType, "explorationRadiusIncrease", out var increasePercent))
            {
                return false;
            }

            if (!TryGetSkillFactor(pluginType, player, SkillName, out var skillFactor))
            {
                return false;
            }

            // The config value is a percentage. Example: skill factor 0.5 and increase 50 gives 1
            // + 0.5 * 50 / 100 = 1.25.
            var explorationMultiplier = 1f + (skillFactor * increasePercent / 100f);

            // Sailing only applies while the player is attached to a ship. In that
            // same case it stacks multiplicatively with exploration, otherwise sailing is 1.
            var isAttachedToShip = IsAttachedToShip(player);
            var sailingMultiplier = 1f;
            var sailingNote = "not attached to a ship";
            // Failing to read the sailing values does not fail the call; the multiplier stays 1
            // and only the note changes. Example: sailing factor 0.4 and increase 0.5 give 1.2, so
            // 1.25 becomes 1.5 and a base of 100 gives 150.
            if (isAttachedToShip && Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.sailing"))
            {
                var sailingType = FindType("Sailing.Sailing");
                if (TryGetConfigValue<float>(sailingType, "explorationRadiusIncrease", out var sailingIncreasePerFactor)
                    && TryGetSkillFactor(sailingType, player, "Sailing", out var sailingSkillFactor))
                {
                    sailingMultiplier = 1f + (sailingSkillFactor * sailingIncreasePerFactor);
                    explorationMultiplier *= sailingMultiplier;
                    sailingNote = string.Format(CultureInfo.InvariantCulture, "sailing skill {0:F2} * factor {1} -> x{2:F2}", sailingSkillFactor, sailingIncreasePerFactor, sailingMultiplier);
                }
                else
                {
                    sailingNote = "sailing mod present but its config/skill could not be read";
                }
            }

            // The exploration-only multiplier is computed again for the text because
            // explorationMultiplier may already include sailing.
            LastDebugInfo = string.Format(CultureInfo.InvariantCulture, "base {0} * exploration (skill {1:F2} * increase {2}%) x{3:F2} * sailing ({4}) x{5:F2}", Minimap.instance.m_exploreRadius, skillFactor, increasePercent, 1f + (skillFactor * increasePercent / 100f), sailingNote, explorationMultiplier);

            radius = Minimap.instance.m_exploreRadius * explorationMultiplier;
            return radius > 0;
        }
        catch (Exception ex)
        {
            LogRuntimeWarningOnce($"failed reading Smoothbrain Exploration discovery radius: {ex.GetBaseException().Message}");
            return false;
        }
    }

    /// <summary>
    /// Uses the same ship check as the sailing provider, so both agree on when the bonus applies.
    /// </summary>
    private static bool IsAttachedToShip(Player player) => DiscoveryRadiusService.IsAttachedToShip(player);

    /// <summary>
    /// Reads a non-public static field holding a config entry, then its Value property. The boxed
    /// value must be exactly T: int for the exploration increase, float for the sailing one, and a
    /// mismatch returns false.
    /// </summary>
    private static bool TryGetConfigValue<T>(Type? pluginType, string fieldName, out T value)
    {
        value = default!;
        var field = pluginType?.GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
        var entry = field?.GetValue(null);
        var valueProperty = entry?.GetType().GetProperty("Value");
        if (valueProperty?.GetValue(entry) is not T typedValue) return false;
        value = typedValue;
        return true;
    }

    /// <summary>
    /// Looks for SkillExtensions only in the given plugin's own assembly. A null plugin type
    /// returns false.
    /// </summary>
    private static bool TryGetSkillFactor(Type? pluginType, Player player, string skillName, out float skillFactor)
    {
        skillFactor = 0f;
        var extensionsType = pluginType?.Assembly.GetType("SkillManager.SkillExtensions", throwOnError: false);
        var getSkillFactor = extensionsType?.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(candidate =>
            {
                if (candidate.Name != "GetSkillFactor")
                {
                    return false;
                }

                var parameters = candidate.GetParameters();
                return parameters.Length == 2
                    && parameters[0].ParameterType.IsAssignableFrom(typeof(Character))
                    && parameters[1].ParameterType == typeof(string);
            });

        if (getSkillFactor?.Invoke(null, new object[] { player, skillName }) is not float value)
        {
            return false;
        }

        skillFactor = Math.Max(0f, value);
        return true;
    }

    private static Type? FindType(string typeName) => AppDomain.CurrentDomain
        .GetAssemblies()
        .Select(assembly => assembly.GetType(typeName, throwOnError: false))
        .FirstOrDefault(type => type != null);

    private void LogRuntimeWarningOnce(string message)
    {
        if (_runtimeWarningLogged)
        {
            return;
        }

        AutoMapPinsPlugin.Log.LogWarning(message);
        _runtimeWarningLogged = true;
    }
}

/// <summary>
/// Scales the base radius by the Sailing skill while the player is attached to a ship; otherwise
/// returns the base radius.
/// </summary>
internal sealed class SmoothbrainSailingRadiusProvider : IDiscoveryRadiusProvider
{
    private const string PluginGuid = "org.bepinex.plugins.sailing";
    private const string SkillName = "Sailing";
    private bool _runtimeWarningLogged;

    public string Name => "Smoothbrain Sailing";
    public string? LastDebugInfo { get; private set; }

    public bool IsAvailable() => Chainloader.PluginInfos.ContainsKey(PluginGuid) && Minimap.instance != null;

    public bool TryGetRadius(Player player, out float radius)
    {
        radius = 0;
        LastDebugInfo = null;

        if (!IsAvailable())
        {
            return false;
        }

        try
        {
            // May be null. That only matters when attached, where TryGetConfigValue then returns
            // false.
            var sailingType = FindType("Sailing.Sailing");

            // The sailing bonus only applies while attached to a ship. Otherwise treat it
            // as "no bonus" (multiplier 1) rather than failing.
            var multiplier = 1f;
            // Unlike the exploration provider, a failed config or skill read here fails the whole
            // call, but only while attached.
            if (IsAttachedToShip(player))
            {
                if (!TryGetConfigValue<float>(sailingType, "explorationRadiusIncrease", out var increasePerFactor))
                {
                    return false;
                }

                if (!TryGetSkillFactor(sailingType, player, SkillName, out var skillFactor))
                {
                    return false;
                }

                // Example: skill factor 0.4 and factor 0.5 give 1 + 0.4 * 0.5 = 1.2.
                multiplier = 1f + (skillFactor * increasePerFactor);
                LastDebugInfo = string.Format(CultureInfo.InvariantCulture, "base {0} * sailing (skill {1:F2} * factor {2}) x{3:F2}", Minimap.instance.m_exploreRadius, skillFactor, increasePerFactor, multiplier);
            }
            else
            {
                LastDebugInfo = string.Format(CultureInfo.InvariantCulture, "base {0}, not attached to a ship", Minimap.instance.m_exploreRadius);
            }

            radius = Minimap.instance.m_exploreRadius * multiplier;
            return radius > 0;
        }
        catch (Exception ex)
        {
            LogRuntimeWarningOnce($"failed reading Smoothbrain Sailing discovery radius: {ex.GetBaseException().Message}");
            return false;
        }
    }

    private static bool IsAttachedToShip(Player player) => DiscoveryRadiusService.IsAttachedToShip(player);

    /// <summary>
    /// Same rule as the exploration provider's copy: the boxed Value must be exactly T, here float.
    /// </summary>
    private static bool TryGetConfigValue<T>(Type? pluginType, string fieldName, out T value)
    {
        value = default!;
        var field = pluginType?.GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
        var entry = field?.GetValue(null);
        var valueProperty = entry?.GetType().GetProperty("Value");
        if (valueProperty?.GetValue(entry) is not T typedValue)
        {
            return false;
        }

        value = typedValue;
        return true;
    }

    /// <summary>
    /// Same lookup as the exploration provider's copy, limited to the Sailing plugin's assembly;
    /// negative factors are clamped to zero.
    /// </summary>
    private static bool TryGetSkillFactor(Type? pluginType, Player player, string skillName, out float skillFactor)
    {
        skillFactor = 0f;
        var extensionsType = pluginType?.Assembly.GetType("SkillManager.SkillExtensions", throwOnError: false);
        var getSkillFactor = extensionsType?.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(candidate =>
            {
                if (candidate.Name != "GetSkillFactor")
                {
                    return false;
                }

                var parameters = candidate.GetParameters();
                return parameters.Length == 2
                    && parameters[0].ParameterType.IsAssignableFrom(typeof(Character))
                    && parameters[1].ParameterType == typeof(string);
            });

        if (getSkillFactor?.Invoke(null, new object[] { player, skillName }) is not float value)
        {
            return false;
        }

        skillFactor = Math.Max(0f, value);
        return true;
    }

    private static Type? FindType(string typeName) => AppDomain.CurrentDomain
        .GetAssemblies()
        .Select(assembly => assembly.GetType(typeName, throwOnError: false))
        .FirstOrDefault(type => type != null);

    private void LogRuntimeWarningOnce(string message)
    {
        if (_runtimeWarningLogged)
        {
            return;
        }

        AutoMapPinsPlugin.Log.LogWarning(message);
        _runtimeWarningLogged = true;
    }
}
