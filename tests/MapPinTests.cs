/*
 * Runs ExampleHost worlds through console commands and checks the pins its text output lists, plus
 * direct checks of PositionedObject and GeneratedZoneScanner.EnumerateSectors. World lines give
 * prefab, kind and an x y z position. Settings are INI sections and pin definitions are per-prefab
 * maps. PinLists turns each "N pins" listing into that listing's pin lines, reduced to label,
 * position and sprite name and sorted ordinally, so the tests don't depend on listing order or
 * extra trailing fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AutoMapPins.Discovery;
using AutoMapPins.Model;
using AutoMapPins.Tests.Support;
using UnityEngine;
using Xunit;

namespace AutoMapPins.Tests
{
    public class MapPinTests
    {
        /// <summary>
        /// Expected pin lines: quoted label, position to two decimals, sprite name.
        /// </summary>
        private const string Mushroom = "pin \"Mushroom\" (5.00, 0.00, 3.00) Mushroom";
        private const string Tin = "pin \"Tin\" (300.00, 0.00, 0.00) Mine";

        /// <summary>
        /// Forces the config-only radius source, so the discovery radius is exactly the given value
        /// whatever the game captures.
        /// </summary>
        private static string Radius(float radius) =>
            $"[Discovery]\nDiscoveryRadiusSource = ConfigOnly\nFallbackDiscoveryRadius = {radius}\n";

        /// <summary>Each `pins` listing: label, position and sprite name of each pin, sorted.</summary>
        private static string[] PinLists(string output) =>
            Regex.Matches(output, @"\d+ pins\n((?:pin .*\n)*)")
                .Select(m => string.Join("\n", Regex.Matches(m.Groups[1].Value, @"pin ""[^""]*"" \([^)]*\) \S+")
                    .Select(p => p.Value).OrderBy(l => l, StringComparer.Ordinal)))
                .ToArray();

        [Fact]
        public void ConfiguredPickableNearThePlayerIsPinnedUntilPickedAndAgainWhenRegrown()
        {
            // The second mushroom sits 1500 high and the driftwood has no pin of its own, so only
            // the mushroom at (5, 0, 3) is ever listed; the zone scan is off so only loaded
            // objects count.
            using var host = new ExampleHost(
                "Pickable_Mushroom pickable 5 0 3\nPickable_Mushroom pickable -4 1500 -6\nPickable_Driftwood pickable 3 0 -7\n",
                settings: "[Discovery]\nDiscoverGeneratedZonePins = false\n");
            // Regrowing a pickable that was never picked must not give it a second pin component,
            // which would put the pin back right after the pick.
            var output = host.Run("pins\nregrow 5 3\npick 5 3\npins\nregrow 5 3\npins");
            // First listing pins the mushroom; the pick empties the second; the regrow after the
            // pick restores it in the third.
            Assert.Equal(new[] { Mushroom, "", Mushroom }, PinLists(output));
        }

        [Fact]
        public void GeneratedZoneScanPinsDistantObjectsInsideTheRadiusOnly()
        {
            // The tin above MaxDetectionHeight gets no pin from the scan either.
            const string world = "Pickable_Tin pickable 300 0 0\nPickable_Flint pickable 10 0 -4\nPickable_Tin pickable 200 1500 0\n";
            // With radius 400 the tin at x 300 is in range, and the scan runs from the player's
            // start.
            using (var host = new ExampleHost(world, settings: Radius(400)))
            {
                // After the goto to (2000, 0) the scanned tin is out of range and its pin is gone.
                var output = host.Run("pick 10 -4\nwait 20\npins\ngoto 2000 0\npins");
                // The picked flint is skipped by the scan and its scanned pin dropped as unseen.
                Assert.Equal(new[] { Tin, "" }, PinLists(output));
                // Only the low tin counts as a candidate: the flint was picked and the high tin is
                // above the limit.
                Assert.Contains("candidates 1, new pins 0, temporary pins 1, truncated False", output);
            }
            // Radius 100 leaves the tin at x 300 outside, so nothing is pinned.
            using (var host = new ExampleHost(world, settings: Radius(100)))
                Assert.Equal(new[] { "" }, PinLists(host.Run("pick 10 -4\nwait 20\npins")));
            // Exactly as many candidates as the cap is a whole scan, not a truncated one.
            var many = string.Concat(Enumerable.Range(0, 2000).Select(i => $"Pickable_Tin pickable {250 + i % 40} 0 {i / 40}\n"));
            using (var host = new ExampleHost(many, settings: Radius(400)))
                Assert.Contains("candidates 2000, new pins 2000, temporary pins 2000, truncated False", host.Run("wait 10"));
        }

        [Fact]
        public void AmpRadiusShowsTheGameExploreRadiusWhileFresh()
        {
            using var host = new ExampleHost("");
            // Before any wait nothing is captured (0.0, stale). After three seconds the game
            // radius 100 is fresh. With exploring off it keeps 100 but goes stale.
            var output = host.Run("amp radius\nwait 3\namp radius\nexplore off\nwait 4\namp radius");
            Assert.Equal(new[] { "0.0 (fresh: False)", "100.0 (fresh: True)", "100.0 (fresh: False)" },
                Regex.Matches(output, "captured game explore radius: (.*)").Select(m => m.Groups[1].Value));
            // The game radius stays the chosen provider even after it goes stale.
            Assert.Contains("provider: actual game explore radius (all mods included) (success: True)", output);
        }

        [Fact]
        public void PermanentPinsOutliveTheirObjectsAndTheCull()
        {
            const string pins = "Pickable_Mushroom: { name: Mushroom, icon: Mushroom, isActive: true }\n" +
                                "Pickable_Flint: { name: Flint, icon: Hand, isActive: true, isPermanent: true }\n" +
                                "Pickable_Tin: { name: Tin, icon: Mine, isActive: true, isPermanent: true }\n";
            using var host = new ExampleHost(
                "Pickable_Mushroom pickable 5 0 3\nPickable_Flint pickable 10 0 -4\nPickable_Tin pickable 300 0 0\n",
                pins, Radius(400));
            // After moving 2000 away and waiting, only the permanent flint and tin pins remain;
            // the mushroom's pin is culled.
            var output = host.Run("wait 20\npins\ngoto 2000 0\nwait 20\npins");
            const string flint = "pin \"Flint\" (10.00, 0.00, -4.00) Hand";
            // A loaded object that the scan also finds shares one pin.
            Assert.Equal(new[] { flint + "\n" + Mushroom + "\n" + Tin, flint + "\n" + Tin }, PinLists(output));
        }

        [Fact]
        public void LoadedObjectOutsideTheRadiusIsPinnedOnceItsSpotIsExplored()
        {
            // Radius 1 leaves the mushroom at about 5.8 away outside the discovery radius, so only
            // exploration can pin it.
            using var host = new ExampleHost("Pickable_Mushroom pickable 5 0 3\n",
                settings: "[Discovery]\nDiscoverGeneratedZonePins = false\nDiscoveryRadiusSource = ConfigOnly\nFallbackDiscoveryRadius = 1\n");
            // With exploring off nothing is pinned; turning it on explores the spot and the pin
            // appears.
            var output = host.Run("explore off\nwait 3\npins\nexplore on\nwait 3\npins");
            Assert.Equal(new[] { "", Mushroom }, PinLists(output));
        }

        [Fact]
        public void PositionedObjectEqualsExactlyAndOrdersByNameThenPosition()
        {
            var key = new PositionedObject("Tin", new Vector3(1f, 2f, 3f));
            var seen = new HashSet<PositionedObject> { key };
            Assert.Contains(new PositionedObject("Tin", new Vector3(1f, 2f, 3f)), seen);
            // Equality is exact on position: a 0.00001 change in z makes a different key.
            Assert.False(key.Equals(new PositionedObject("Tin", new Vector3(1f, 2f, 3.00001f))));
            // Names compare case-sensitively.
            Assert.False(key.Equals(new PositionedObject("tin", new Vector3(1f, 2f, 3f))));
            Assert.False(key.Equals("Tin"));

            Assert.Equal(0, key.CompareTo(new PositionedObject("Tin", new Vector3(1f, 2f, 3f))));
            // Ordering goes by name, then x, then y, then z: y 2 < 9 decides here although z is
            // larger.
            Assert.True(key.CompareTo(new PositionedObject("Tin", new Vector3(1f, 9f, -9f))) < 0);
            Assert.True(key.CompareTo(new PositionedObject("Tin", new Vector3(1f, 2f, 2f))) > 0);
            Assert.True(key.CompareTo(new PositionedObject("Tin", new Vector3(2f, 0f, 0f))) < 0);
            Assert.True(key.CompareTo(new PositionedObject("Flint", new Vector3(0f, 0f, 0f))) > 0);
            // "Tin" sorts before "a" because the name comparison is ordinal (uppercase before
            // lowercase).
            Assert.True(key.CompareTo(new PositionedObject("a", new Vector3(0f, 0f, 0f))) < 0);
            // Comparing with null or a non-PositionedObject throws instead of returning an order.
            Assert.Throws<ArgumentException>(() => key.CompareTo(null));
            Assert.Throws<ArgumentException>(() => key.CompareTo("Tin"));
        }

        [Fact]
        public void ScannerSectorsTouchTheCircleAndAreBounded()
        {
            var centre = new Vector3(0f, 0f, 0f);
            // Radius 100 at the origin gives 13 sectors: the 3 by 3 block plus the four reaching
            // two out along each axis.
            var expected = from x in Enumerable.Range(-2, 5)
                           from y in Enumerable.Range(-2, 5)
                           where x == 0 || y == 0 || (Math.Abs(x) < 2 && Math.Abs(y) < 2)
                           select (x, y);
            Assert.Equal(expected.OrderBy(s => s),
                GeneratedZoneScanner.EnumerateSectors(centre, 100f).Select(s => ((int)s.x, (int)s.y)).OrderBy(s => s));

            int Count(Vector3 c, float r) => GeneratedZoneScanner.EnumerateSectors(c, r).Count();
            // Counts stop growing between 1100 and 5000, so the radius is capped somewhere from
            // 1100 upward.
            Assert.Equal(Count(centre, 1100f), Count(centre, 5000f));
            Assert.True(Count(centre, 1100f) > Count(centre, 1000f));
            // A centre at ±32768 still yields sectors; 32769, non-finite coordinates, and a zero
            // or NaN radius yield none.
            Assert.True(Count(new Vector3(32768f, 0f, -32768f), 10f) > 0);
            Assert.Equal(0, Count(new Vector3(32769f, 0f, 0f), 10f));
            Assert.Equal(0, Count(new Vector3(float.NaN, 0f, 0f), 10f));
            Assert.Equal(0, Count(new Vector3(0f, 0f, float.PositiveInfinity), 10f));
            Assert.Equal(0, Count(centre, 0f));
            Assert.Equal(0, Count(centre, float.NaN));
        }
    }
}
