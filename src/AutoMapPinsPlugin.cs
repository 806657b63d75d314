/*
 * Sets up the plug-in and drives it each frame. Awake binds the settings, loads the pin table and
 * the icons, creates the generated-pin and network services, applies the Harmony patches and
 * registers the amp console command. Update asks the shared static reload throttle whether icon
 * files should be read again, then ticks the skill gate, the generated pins, the network service
 * and the picker icons, in that order. File-watcher events only schedule a reload on that
 * throttle, so the files are always read inside Update. OnDestroy disposes the storage, clears the
 * throttle and services, and removes this plug-in's patches.
 */
using System.IO;
using AutoMapPins.Common;
using AutoMapPins.Compat;
using AutoMapPins.Data;
using AutoMapPins.Discovery;
using AutoMapPins.Icons;
using AutoMapPins.Patches;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AutoMapPins
{
    [BepInPlugin("AutoMapPins", "AutoMapPins", "1.0.0")]
    public class AutoMapPinsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Printed whenever the amp arguments do not parse, including a bare "amp".
        /// </summary>
        private const string Usage = "usage: amp radius | amp objects [radius 1-100|all] [all] | amp scan [radius 1-1000] [all]";

        /// <summary>
        /// Static, so the patches and services can read the logger and settings without a reference
        /// to the plug-in; all of them are set first in Awake.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> DiscoverGeneratedZonePins;
        internal static ConfigEntry<float> DiscoveryRadiusMultiplier;
        internal static ConfigEntry<MapDiscoveryRadiusSource> DiscoveryRadiusSource;
        internal static ConfigEntry<float> FallbackDiscoveryRadius;
        internal static ConfigEntry<float> MaxDetectionHeight;
        internal static ConfigEntry<string> SkillRadiusPluginGuid;
        internal static ConfigEntry<string> SkillRadiusTypeName;
        internal static ConfigEntry<string> SkillRadiusMemberName;

        /// <summary>
        /// Static because the file watchers' handler is static; it is only touched on the main thread.
        /// </summary>
        private static readonly IconReloadThrottle ReloadThrottle = new IconReloadThrottle();

        private IconConfigStorage _storage;
        private GeneratedPinService _generatedPinService;
        private GeneratedPinNetworkService _networkService;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            DiscoverGeneratedZonePins = Config.Bind("Discovery", "DiscoverGeneratedZonePins", true,
                "Also pin configured objects in generated zones that are not loaded");
            DiscoveryRadiusMultiplier = Config.Bind("Discovery", "DiscoveryRadiusMultiplier", 1f,
                "Multiplier applied to the discovery radius");
            DiscoveryRadiusSource = Config.Bind("Discovery", "DiscoveryRadiusSource", MapDiscoveryRadiusSource.AutoDetectSkillMod,
                "Where the discovery radius comes from");
            FallbackDiscoveryRadius = Config.Bind("Discovery", "FallbackDiscoveryRadius", 100f,
                "Discovery radius used when no other source gives one");
            MaxDetectionHeight = Config.Bind("Detection", "MaxDetectionHeight", 1000f,
                "Objects above this height get no pin");
            SkillRadiusPluginGuid = Config.Bind("SkillRadiusIntegration", "SkillRadiusPluginGuid", "",
                "GUID of the plug-in giving the radius (empty: off)");
            SkillRadiusTypeName = Config.Bind("SkillRadiusIntegration", "SkillRadiusTypeName", "",
                "Full name of the type holding the radius (empty: off)");
            SkillRadiusMemberName = Config.Bind("SkillRadiusIntegration", "SkillRadiusMemberName", "",
                "Property, field or method giving the radius (empty: off)");

            // The pin table is loaded before PatchAll, so patched code that looks up
            // ConfiguredPins already finds it filled.
            Registry.LoadPins();
            _storage = new IconConfigStorage("AutoMapPins");
            // The first load's result is ignored, so a failed first read leaves both icon tables
            // empty until a later reload succeeds.
            Assets.LoadIcons(_storage.ReadIconConfigFiles());
            _generatedPinService = new GeneratedPinService(this);
            _networkService = new GeneratedPinNetworkService(this);
            _harmony = new Harmony("AutoMapPins");
            _harmony.PatchAll();
            // The constructor registers the command by its name, so the object need not be kept.
            new Terminal.ConsoleCommand("amp", "AutoMapPins diagnostics: radius, objects, scan", RunCommand);
            // Switching the radius source only logs the provider now in use; nothing is recomputed
            // here.
            DiscoveryRadiusSource.SettingChanged += (_, _) => DiscoveryRadiusService.LogActiveProvider();
            Log.LogInfo("AutoMapPins loaded");
        }

        private void Update()
        {
            // Icons are read again and pins updated only on a throttle tick, never once per
            // watcher event, so a burst of file changes gives a single reload.
            if (ReloadThrottle.TryConsume(Time.time))
            {
                // A failed load keeps the previous icons (see Assets.LoadIcons) and asks the
                // throttle for a later retry.
                if (!Assets.LoadIcons(_storage.ReadIconConfigFiles()))
                    ReloadThrottle.RetryAfterFailure(Time.time);
                // A file still in its missing grace period needs another read once that ends.
                if (_storage.HasPendingMissingFiles)
                    ReloadThrottle.Schedule(Time.time);
                MinimapPatch.UpdatePins();
            }

            ExplorationSkillGate.Tick();
            _generatedPinService.Tick();
            // The network service is handed the generated-pin service, which has ticked just
            // before it in the same frame.
            _networkService.Tick(_generatedPinService);
            // Called every frame, also without a minimap, when Minimap.instance is null.
            PickerIconOverrides.Refresh(Minimap.instance);
        }

        private void OnDestroy()
        {
            _storage.Dispose();
            ReloadThrottle.Clear();
            _generatedPinService.Reset();
            _networkService.Reset();
            PickerIconOverrides.Reset();
            // Only this plug-in's patches: UnpatchAll() without an ID would remove every plug-in's.
            _harmony.UnpatchAll(_harmony.Id);
        }

        /// <summary>
        /// Only records the change time on the throttle; the read itself follows in a later Update.
        /// </summary>
        internal static void ReadIconFileContent(object sender, FileSystemEventArgs e)
            => ReloadThrottle.ScheduleChange(Time.time);

        private static void RunCommand(Terminal.ConsoleEventArgs args)
        {
            // Args[0] is "amp" itself, so a bare "amp" yields an empty subcommand, which fails
            // both parses and prints the usage.
            var subcommand = args.Args.Length > 1 ? args.Args[1] : "";
            // "amp radius" followed by extra words is not accepted here and ends in the usage.
            if (subcommand == "radius" && args.Args.Length == 2)
            {
                args.Context.AddString(DiscoveryRadiusService.GetDebugBreakdown());
                return;
            }
            float radius = 0f;
            bool all = false;
            // "scan" is the older form, allowing a radius up to 1000.
            bool parsed = subcommand == "objects"
                ? LoadedObjectScanOptions.TryParse(args.Args, out radius, out all)
                : subcommand == "scan" && LoadedObjectScanOptions.TryParseLegacy(args.Args, out radius, out all);
            if (!parsed)
            {
                args.Context.AddString(Usage);
                return;
            }

            // The scan is measured from the local player, so it cannot run without one, for
            // example on a dedicated server.
            var player = Player.m_localPlayer;
            if (!player)
            {
                args.Context.AddString("no local player found, join a world first");
                return;
            }
            // Every GameObject in the scene is checked against the player's position and radius; a
            // name counts as configured when its internal name is a key of ConfiguredPins.
            var summary = LoadedObjectSceneScanner.Scan(UnityEngine.Object.FindObjectsOfType<GameObject>(),
                player.transform.position, player.transform, radius, all,
                name => name.ParseInternalName(), id => Registry.ConfiguredPins.ContainsKey(id));
            args.Context.AddString(summary.Render(radius, all));
        }
    }
}
