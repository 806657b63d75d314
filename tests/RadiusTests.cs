/*
 * Checks how the discovery radius provider is chosen and what it reports, in two ways. Some tests
 * run ExampleHost processes with named skill mods loaded and read each "amp radius" back through
 * Radii as "provider raw-radius". Others call DiscoveryRadiusService in-process after Start
 * rebinds the plugin's static config entries to a temp file, creates Player and Minimap objects,
 * and then fills Chainloader.PluginInfos to fake loaded mods. The in-process tests share static
 * state, so they clear Frames and PluginInfos again before returning.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AutoMapPins.Compat;
using AutoMapPins.Discovery;
using AutoMapPins.Tests.Support;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Host;
using UnityEngine;
using Xunit;
using static AutoMapPins.AutoMapPinsPlugin;

namespace AutoMapPins.Tests
{
    public class RadiusTests
    {
        /// <summary>
        /// Label of the provider that uses the radius captured from the game.
        /// </summary>
        private const string Game = "actual game explore radius (all mods included)";
        /// <summary>
        /// Read by reflection in the auto-detect order test through SkillRadiusMemberName.
        /// </summary>
        private const float SkillModRadius = 42f;

        // Each `amp radius` as "provider raw-radius".
        private static string Radii(string output) => string.Join("|",
            Regex.Matches(output, @"provider: (.*) \(success: \w+\)\nraw provider radius: ([\d.]+)").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value));

        // In-process: fresh settings, player and minimap; no fresh capture, nothing cached.
        private static void Start(MapDiscoveryRadiusSource source)
        {
            Frames.Clear();
            Chainloader.PluginInfos.Clear();
            Log = new ManualLogSource("test");
            // ConfigFile reads any existing file, so the file is deleted first to make every Bind
            // start from the value given here.
            var path = Path.Combine(Path.GetTempPath(), "amp-radius-tests.cfg");
            File.Delete(path);
            var config = new ConfigFile(path);
            // Assigning these static entries changes what DiscoveryRadiusService reads on its next
            // call.
            DiscoveryRadiusSource = config.Bind("D", "Source", source, "");
            DiscoveryRadiusMultiplier = config.Bind("D", "Multiplier", 1f, "");
            FallbackDiscoveryRadius = config.Bind("D", "Fallback", 100f, "");
            SkillRadiusPluginGuid = config.Bind("D", "Guid", "", "");
            SkillRadiusTypeName = config.Bind("D", "Type", "", "");
            SkillRadiusMemberName = config.Bind("D", "Member", "", "");
            // The player is created at the origin, which the capture checks below measure against.
            new GameObject("Player").AddComponent<Player>();
            new GameObject("Minimap").AddComponent<Minimap>();
            Frames.Step(4f);
        }

        [Fact]
        public void AutoDetectReadsEachSkillModUntilTheGameRadiusIsFresh()
        {
            // Each case sets the mods loaded, the mod config file to write, one setting line, the
            // commands run before reading, and the expected readings before the game radius is
            // fresh.
            foreach (var (mods, guid, setting, lines, expected) in new[]
                     {
                         (new[] { "CartographySkill" }, null, null, "", "Advize CartographySkill 100.0"),
                         (new[] { "ExplorersVision" }, "Searica.Valheim.ExplorersVision", "Radius per Run level = 2", "raiseskill Run 10", "Searica ExplorersVision 120.0"),
                         (new[] { "Exploration" }, "org.bepinex.plugins.exploration", "Exploration radius increase = 100", "raiseskill Exploration 30", "Smoothbrain Exploration 130.0"),
                         (new[] { "Sailing" }, "org.bepinex.plugins.sailing", "Exploration radius increase = 1", "raiseskill Sailing 20\nship on", "Smoothbrain Sailing 120.0"),
                         (new[] { "Explorer" }, "blacks7ar.Explorer", "Increase per level = 2", "raiseskill Explorer 25", "blacks7ar Explorer 150.0"),
                         (new[] { "Exploration", "Sailing" }, "org.bepinex.plugins.sailing", "Exploration radius increase = 1",
                             "raiseskill Exploration 50\nraiseskill Sailing 20\namp radius\nship on", "Smoothbrain Exploration 125.0|Smoothbrain Exploration 150.0")
                     })
            {
                using var host = new ExampleHost("", null, null, mods);
                // Puts the mod's own config file into the host's config folder so its setting
                // replaces the mod's default.
                if (guid != null) File.WriteAllText(Path.Combine(host.ConfigPath, guid + ".cfg"), "[General]\n" + setting + "\n");
                // With exploring off no game radius is captured, so the skill mod is read.
                // Exploring on for three seconds then makes the game radius fresh.
                var output = host.Run("explore off\nwait 4\n" + lines + "\namp radius\nexplore on\nwait 3\namp radius");
                // Every case ends on the game radius of 100 once it is fresh.
                Assert.Equal(expected + "|" + Game + " 100.0", Radii(output));
            }
        }

        [Fact]
        public void SpecificIntegrationReadsTheMemberOrWarnsOnceAndUsesConfig()
        {
            // Points the integration at the ExplorersVision member. Fallback 80 shows when the
            // member can't be used.
            const string settings = "[Discovery]\nDiscoveryRadiusSource = SpecificIntegration\nFallbackDiscoveryRadius = 80\n[SkillRadiusIntegration]\n" +
                "SkillRadiusPluginGuid = Searica.Valheim.ExplorersVision\nSkillRadiusTypeName = ExplorersVision.Patches.MapRadiusPatches\nSkillRadiusMemberName = GetExploreRadius\n";
            using (var host = new ExampleHost("", null, settings, "ExplorersVision"))
                Assert.Equal("reflection skill-mod discovery radius provider 130.0", Radii(host.Run("raiseskill Run 30\namp radius")));
            using (var host = new ExampleHost("", null, settings))
            {
                // Without the mod both readings fall back to 80, and the missing plugin is warned
                // about only once across both readings.
                var output = host.Run("amp radius\nwait 2\namp radius");
                Assert.Equal("AutoMapPins config fallback 80.0|AutoMapPins config fallback 80.0", Radii(output));
                Assert.Equal("configured skill-radius plugin 'Searica.Valheim.ExplorersVision' is not loaded",
                    Assert.Single(Regex.Matches(output, @"\[Warning:AutoMapPins\] (.*)")).Groups[1].Value);
            }
        }

        [Fact]
        public void SkillRequirePinWaitsForExplorationLevelOnlyWhenInstalled()
        {
            // The pin needs Exploration skill level 20.
            const string pins = "Pickable_Mushroom: { name: Mushroom, icon: Mushroom, isActive: true, skillRequire: 20 }\n";
            const string world = "Pickable_Mushroom pickable 5 0 3\n";
            string Counts(string output) => string.Join(",", Regex.Matches(output, @"(\d+) pins\n").Select(m => m.Groups[1].Value));
            // At level 19 nothing is pinned; one more level brings the pin.
            using (var host = new ExampleHost(world, pins, null, "Exploration"))
                Assert.Equal("0,0,1", Counts(host.Run("pins\nraiseskill Exploration 19\nwait 1\npins\nraiseskill Exploration 1\nwait 1\npins")));
            // Without the Exploration mod installed the skill requirement is not applied and the
            // pin shows at once.
            using (var host = new ExampleHost(world, pins))
                Assert.Equal("1", Counts(host.Run("pins")));
        }

        [Fact]
        public void AutoDetectOrderIsGameThenSkillModsThenReflectionThenConfig()
        {
            Start(MapDiscoveryRadiusSource.AutoDetectSkillMod);
            var order = new List<string>();
            // Records which provider the service would use now, as named in its debug breakdown.
            void Add() => order.Add(Regex.Match(DiscoveryRadiusService.GetDebugBreakdown(), @"provider: (.*) \(success").Groups[1].Value);
            Add();
            // The reflection target is this class's SkillModRadius, but its plugin guid is not
            // loaded yet, so the fallback is still used.
            SkillRadiusPluginGuid.Value = "test.skillmod";
            SkillRadiusTypeName.Value = typeof(RadiusTests).FullName;
            SkillRadiusMemberName.Value = nameof(SkillModRadius);
            Add();
            // Each registered mod takes over from those before it. Priority runs Advize
            // CartographySkill, Searica ExplorersVision, Smoothbrain Exploration, Smoothbrain
            // Sailing, blacks7ar Explorer, then reflection.
            foreach (var guid in new[] { "test.skillmod", "blacks7ar.Explorer", "org.bepinex.plugins.sailing", "org.bepinex.plugins.exploration",
                         "Searica.Valheim.ExplorersVision", "advize.CartographySkill" })
            {
                Chainloader.PluginInfos[guid] = new PluginInfo();
                Add();
            }
            // Captures off the player's spot or without a radius are ignored.
            DiscoveryRadiusService.CaptureGameExploreRadius(new Vector3(1.1f, 0f, 0f), 90f);
            DiscoveryRadiusService.CaptureGameExploreRadius(Vector3.zero, 0f);
            Add();
            DiscoveryRadiusService.CaptureGameExploreRadius(new Vector3(0.7f, 50f, 0.7f), 90f);
            Add();
            // SpecificIntegration goes to reflection even with a fresh game radius; ConfigOnly
            // always gives the fallback.
            DiscoveryRadiusSource.Value = MapDiscoveryRadiusSource.SpecificIntegration;
            Add();
            DiscoveryRadiusSource.Value = MapDiscoveryRadiusSource.ConfigOnly;
            Add();
            Assert.Equal(new[] { "AutoMapPins config fallback", "AutoMapPins config fallback", "reflection skill-mod discovery radius provider",
                "blacks7ar Explorer", "Smoothbrain Sailing", "Smoothbrain Exploration", "Searica ExplorersVision", "Advize CartographySkill",
                "Advize CartographySkill", Game, "reflection skill-mod discovery radius provider", "AutoMapPins config fallback" }, order);
            Frames.Clear();
            Chainloader.PluginInfos.Clear();
        }

        [Fact]
        public void FailedProviderFallsBackToConfigTimesMultiplierCachedHalfASecond()
        {
            Start(MapDiscoveryRadiusSource.AutoDetectSkillMod);
            // Listed as loaded without its types: chosen, then fails.
            Chainloader.PluginInfos["org.bepinex.plugins.exploration"] = new PluginInfo();
            DiscoveryRadiusMultiplier.Value = 1.5f;
            float Radius() => DiscoveryRadiusService.TryGetCurrentRadius(out var r) ? r : -1f;
            Assert.Equal(150f, Radius());
            // Within half a second the cached 150 is still returned; after 0.6 s a fallback of 0
            // gives failure (-1).
            FallbackDiscoveryRadius.Value = 0f;
            Assert.Equal(150f, Radius());
            Frames.Step(0.6f);
            Assert.Equal(-1f, Radius());
            // A failure is cached too: the new fallback 40 is used only after the next 0.6 s step,
            // giving 40 × 1.5 = 60.
            FallbackDiscoveryRadius.Value = 40f;
            Assert.Equal(-1f, Radius());
            Frames.Step(0.6f);
            Assert.Equal(60f, Radius());
            // The radius check ignores height and includes the edge: x 60 is inside, 60.1 is not.
            Assert.True(DiscoveryRadiusService.IsWithinDiscoveryRadius(new Vector3(60f, 500f, 0f)));
            Assert.False(DiscoveryRadiusService.IsWithinDiscoveryRadius(new Vector3(60.1f, 0f, 0f)));
            // Zero, negative or non-finite multipliers fail. float.MaxValue × 40 overflows to
            // infinity and fails as well.
            foreach (var multiplier in new[] { 0f, -1f, float.NaN, float.PositiveInfinity, float.MaxValue })
            {
                DiscoveryRadiusMultiplier.Value = multiplier;
                Frames.Step(0.6f);
                // The multiplier is paired with the result so a failing case names its multiplier.
                Assert.Equal((multiplier, -1f), (multiplier, Radius()));
            }
            Frames.Clear();
            Chainloader.PluginInfos.Clear();
        }
    }
}
