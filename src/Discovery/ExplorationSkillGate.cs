/*
 * Decides whether a pin that carries a skill requirement is unlocked, comparing the requirement
 * with the local player's level in a skill resolved by name through a SkillManager.Skill type
 * found by reflection. IsUnlocked treats a pin as unlocked when it has no positive requirement or
 * when the plugin at ExplorationGuid is not loaded. Tick must be called regularly. While the
 * registry reports skill requirements, it polls the level every half second and refreshes pins
 * only when the value changes. The reflected method and the resolved skill are cached after their
 * first success, and a failure warning is logged once.
 */
using AutoMapPins.Data;
using AutoMapPins.Data.Config;
using AutoMapPins.Model;
using AutoMapPins.Patches;
using BepInEx.Bootstrap;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AutoMapPins.Discovery
{
    // Gates pins with a skillRequire entry on the Exploration skill level
    // of the local player, when the Exploration mod is installed.
    internal static class ExplorationSkillGate
    {
        private const string ExplorationGuid = "org.bepinex.plugins.exploration";
        private const float PollIntervalSeconds = 0.5f;
        private static MethodInfo _fromName;
        private static Skills.SkillType? _resolvedSkill;
        /// <summary>
        /// NaN does not equal -1 or a normal skill level, so the first poll refreshes pins.
        /// </summary>
        private static float _lastLevel = float.NaN;
        /// <summary>
        /// Starts at 0, so the first Tick polls at once.
        /// </summary>
        private static float _nextPoll;
        private static bool _warnedMissingApi;

        internal static bool IsUnlocked(Pin config)
        {
            // Short-circuits, so TryGetLevel runs only for a positive requirement with the plugin
            // loaded. For example, SkillRequire 20 and level 19.5 stay locked, and a failed lookup
            // also stays locked.
            return !config.SkillRequire.HasValue || config.SkillRequire.Value <= 0 ||
                !Chainloader.PluginInfos.ContainsKey(ExplorationGuid) ||
                (TryGetLevel(out float level) && level >= config.SkillRequire.Value);
        }

        internal static void Tick()
        {
            if (!Registry.HasSkillRequirements || Time.time < _nextPoll) return;
            _nextPoll = Time.time + PollIntervalSeconds;
            // A failed lookup becomes -1, so losing or regaining the player or the API also counts
            // as a change and triggers a refresh.
            float level = TryGetLevel(out level) ? level : -1f;
            if (level.Equals(_lastLevel)) return;
            _lastLevel = level;
            // Pins are updated first, then the visible registered pins are rescanned.
            MinimapPatch.UpdatePins();
            PinComponent.RescanRegisteredVisiblePins();
        }

        // Query the public skill API in place of reading mod internals.
        private static bool TryGetLevel(out float level)
        {
            level = 0f;
            var player = Player.m_localPlayer;
            if (!Chainloader.PluginInfos.ContainsKey(ExplorationGuid) || !player) return false;
            try
            {
                // The method is searched once across the loaded assemblies, and the first one
                // defining the type wins. If nothing is found, _fromName stays null and the search
                // repeats on later calls.
                if (_fromName == null)
                {
                    var skillType = AppDomain.CurrentDomain.GetAssemblies()
                        .Select(assembly => assembly.GetType("SkillManager.Skill", false))
                        .FirstOrDefault(type => type != null);
                    _fromName = skillType?.GetMethod("fromName", BindingFlags.Static | BindingFlags.Public,
                        null, new[] { typeof(string) }, null);
                }
                if (!_resolvedSkill.HasValue)
                {
                    // Only a result of type Skills.SkillType is kept. Any other result, including
                    // null, leaves the skill unresolved, so it is tried again next time.
                    var resolved = _fromName?.Invoke(null, new object[] { "Exploration" });
                    if (resolved is Skills.SkillType skill)
                        _resolvedSkill = skill;
                }
                if (!_resolvedSkill.HasValue)
                {
                    // One flag is shared with the exception path, so only one warning is logged
                    // whichever way the lookup fails.
                    if (!_warnedMissingApi)
                    {
                        AutoMapPinsPlugin.Log.LogWarning("Exploration skill API unavailable; skillRequire pins stay locked");
                        _warnedMissingApi = true;
                    }
                    return false;
                }
                level = player.GetSkillLevel(_resolvedSkill.Value);
                return true;
            }
            catch (Exception exception)
            {
                if (!_warnedMissingApi)
                {
                    AutoMapPinsPlugin.Log.LogWarning("Exploration skill lookup failed; skillRequire pins stay locked: " +
                        exception.GetBaseException().Message);
                    _warnedMissingApi = true;
                }
                return false;
            }
        }
    }
}
