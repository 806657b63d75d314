/*
 * Holds the pin table from pins.yaml, keyed by internal object name, and whether any entry needs a
 * skill level. LoadPins replaces the whole table and then recomputes HasSkillRequirements, also
 * after a failed read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoMapPins.Data.Config;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace AutoMapPins.Data
{
    internal static class Registry
    {
        internal static Dictionary<string, Pin> ConfiguredPins { get; private set; } = new Dictionary<string, Pin>();

        internal static bool HasSkillRequirements { get; private set; }

        /// <summary>
        /// Reads pins.yaml beside the plug-in DLL. An unreadable file leaves the registry empty.
        /// </summary>
        internal static void LoadPins()
        {
            var fileName = Path.Combine(Path.GetDirectoryName(typeof(Registry).Assembly.Location), "pins.yaml");
            try
            {
                // YAML keys are matched to Pin's properties in camelCase; unknown keys are
                // skipped, so extra fields do not fail the load.
                var deserializer = new DeserializerBuilder()
                    .WithNamingConvention(CamelCaseNamingConvention.Instance)
                    .IgnoreUnmatchedProperties()
                    .Build();
                // An entry with no value ("Pickable_Stone:") reads as null and is left out.
                ConfiguredPins = (deserializer.Deserialize<Dictionary<string, Pin>>(File.ReadAllText(fileName))
                    ?? new Dictionary<string, Pin>()).Where(entry => entry.Value != null)
                    .ToDictionary(entry => entry.Key, entry => entry.Value);
            }
            catch (Exception e)
            {
                AutoMapPinsPlugin.Log.LogWarning("Unable to read pin config file '" + fileName + "' due to '" +
                    e.GetBaseException().Message + "'");
                ConfiguredPins = new Dictionary<string, Pin>();
            }
            // Taken from whatever table ended up loaded, so an empty or failed load gives false.
            HasSkillRequirements = ConfiguredPins.Values.Any(pin => pin.SkillRequire > 0);
        }
    }
}
