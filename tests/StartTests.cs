using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AutoMapPins.Common;
using AutoMapPins.Discovery;
using AutoMapPins.Tests.Support;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoMapPins.Tests
{
    /// <summary>
    /// The assembly attribute above makes xUnit run every test here one at a time instead of in
    /// parallel.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void LoaderStartsThePluginAndWritesItsSettings()
        {
            // An entry with no value is left out, not a failed start.
            using var host = new ExampleHost("Pickable_Mushroom pickable 5 0 3\n", "Pickable_Stone:\nPickable_Mushroom: { name: M, icon: Mushroom, isActive: true }\n");
            // An empty command string lets the plugin start and write its settings file without
            // running any console command.
            var output = host.Run("");
            Assert.Contains("[Info   :AutoMapPins] AutoMapPins loaded", output);
            var file = Path.Combine(host.ConfigPath, "AutoMapPins.cfg");
            var settings = File.ReadAllText(file);
            foreach (var key in new[] { "DiscoverGeneratedZonePins = True", "DiscoveryRadiusMultiplier = 1", "DiscoveryRadiusSource = AutoDetectSkillMod",
                         "FallbackDiscoveryRadius = 100", "MaxDetectionHeight = 1000", "SkillRadiusPluginGuid = ", "SkillRadiusTypeName = ", "SkillRadiusMemberName = " })
                Assert.Contains(key, settings);
            // Raising the multiplier from 1 to 2.5 against the default fallback radius of 100
            // should give 100 × 2.5 = 250 on the next run, which shows the edited file is read
            // back.
            File.WriteAllText(file, settings.Replace("DiscoveryRadiusMultiplier = 1", "DiscoveryRadiusMultiplier = 2.5"));
            Assert.Contains("with radius '250'", host.Run(""));
        }

        [Fact]
        public void AmpCommandScansAndReportsTheRadius()
        {
            // Each line gives an ID, a kind and x y z coordinates, so the nearer mushroom lies at
            // √(5² + 0² + 3²) ≈ 5.8 m and the flint at 40 m.
            using var host = new ExampleHost("Pickable_Mushroom pickable 5 0 3\nPickable_Mushroom pickable 8 0 0\nRock_3 static 0 0 10\nPickable_Flint pickable 40 0 0\n");
            // "amp objects 200" is beyond that command's limit of 100, so it prints usage instead
            // of scanning. That leaves two real scans, which is why the mushroom and rock lines
            // each appear twice and the flint, outside 20 m, appears once.
            var output = host.Run("amp objects 20\namp objects 200\namp scan 500 all\namp radius");
            Assert.Equal(2, Regex.Matches(output, "Pickable_Mushroom: count=2, nearest=5.8m, configured").Count);
            Assert.Equal(2, Regex.Matches(output, "Rock_3: count=1, nearest=10.0m, NOT configured").Count);
            Assert.Contains("usage: amp radius | amp objects", output);
            Assert.Contains("(all scene objects, radius 500.0m)", output);
            Assert.Single(Regex.Matches(output, "Pickable_Flint: count=1, nearest=40.0m, configured"));
            Assert.Contains("raw provider radius: 100.0, AMP radius multiplier: 1.00, effective radius: 100.0", output);
            Assert.Contains("player IsAttached: False, IsAttachedToShip: False", output);

            // Binding to port 0 lets the OS pick a free port. Stopping the listener at once leaves
            // a port number that nothing listens on for the "--server" run.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            Assert.Contains("no local player found, join a world first", host.Run("amp radius", "--server", port));
        }

        [Fact]
        public void ScanOptionsAcceptOnlyTheirShapes()
        {
            // A null expectation means the parser must reject the line. Objects defaults to radius
            // 30 and allows at most 100, scan allows up to 1000, and "all" is accepted in any case
            // but only as the final word.
            foreach (var (line, expected) in new[]
                     {
                         ("amp objects", "30 False"), ("amp objects ALL", "30 True"), ("amp objects 100 all", "100 True"),
                         ("amp objects 0.5", null), ("amp objects 101", null), ("amp objects NaN", null), ("amp objects all 50", null),
                         ("amp objects all all", null), ("amp objects 50 x", null), ("amp objects 5 all all", null), ("amp", null),
                         ("amp scan all", "30 True"), ("amp scan 1000 all", "1000 True"), ("amp scan all 500", null),
                         ("amp scan all all", null), ("amp scan 1001", null), ("amp scan NaN", null), ("amp scan 5 all all", null)
                     })
            {
                var args = line.Split(' ');
                // Lines containing "scan" go to the legacy parser. All others go to the regular
                // one.
                var parsed = line.Contains("scan") ? LoadedObjectScanOptions.TryParseLegacy(args, out var r, out var a) : LoadedObjectScanOptions.TryParse(args, out r, out a);
                // The input line is kept in both tuples so a failed assertion names the case that
                // broke.
                Assert.Equal((line, expected), (line, parsed ? $"{r} {a}" : null));
            }
        }

        [Fact]
        public void SummaryListsNearestFirstAndCountsOmittedIds()
        {
            var summary = new LoadedObjectScanSummary();
            // The two "c" entries merge into one row with count 2 and the nearer distance 1. They
            // still show as configured because one of them was.
            summary.Add("c", 3f, true);
            summary.Add("c", 1f, false);
            summary.Add("a", 5f, false);
            summary.Add("A", 5f, false);
            summary.Add("b\nx", 7f, false);
            // A blank ID, a negative distance and NaN are not counted, which gives 5 matched and 4
            // distinct IDs.
            summary.Add(" ", 1f, true);
            summary.Add("d", -1f, true);
            summary.Add("d", float.NaN, true);
            var text = summary.Render(20f, false);
            Assert.Contains("(root/networked objects, radius 20.0m): 5 matched, 4 distinct, 0 examined.", text);
            // Rows sort by distance. The tie at 5 puts "A" before "a", and the newline inside
            // "b\nx" is rendered as a space.
            Assert.EndsWith("zones.\nc: count=2, nearest=1.0m, configured\nA: count=1, nearest=5.0m, NOT configured\n" +
                "a: count=1, nearest=5.0m, NOT configured\nb x: count=1, nearest=7.0m, NOT configured", text);
            // A limit of 1 keeps only the nearest row and reports the other 3 as omitted. A limit
            // of -1 keeps none and omits all 4.
            Assert.EndsWith("zones.\nc: count=2, nearest=1.0m, configured\n... 3 farther IDs omitted; narrow the radius to see more.", summary.Render(20f, true, 1));
            Assert.EndsWith("zones.\n\n... 4 farther IDs omitted; narrow the radius to see more.", summary.Render(20f, false, -1));
        }

        [Fact]
        public void SceneScannerSkipsPlayerUiAndPlainChildren()
        {
            GameObject Make(string name, float x, float y, GameObject parent = null, params System.Type[] components)
            {
                var made = new GameObject(name, components);
                made.transform.position = new Vector3(x, y, 0f);
                if (parent != null) made.transform.parent = parent.transform;
                return made;
            }
            var player = Make("Player", 0f, 0f);
            var rock = Make("Rock(Clone)", 3f, 0f);
            var gone = Make("Gone", 1f, 0f);
            Object.Destroy(gone);
            // Expected exclusions are the player's own child, the RectTransform UI object, the
            // destroyed object and the object 10.5 m away. "Edge", at exactly the 10 m radius, is
            // still included.
            var objects = new[] { player, Make("Held", 1f, 0f, player), Make("Hud", 2f, 0f, null, typeof(RectTransform)), rock,
                Make("Branch", 4f, 0f, rock), Make("Net", 5f, 0f, rock), Make("Edge", 10f, 0f), Make("High", 0f, 10.5f), gone };
            // The ZNetView makes "Net" count even when plain children are skipped, unlike its
            // sibling "Branch".
            objects[5].AddComponent<ZNetView>();
            // Skip(1) drops the header line, and each remaining row is cut at its colon to leave
            // the ID, so the result lists IDs nearest first.
            string Ids(bool children) => string.Join(",", LoadedObjectSceneScanner.Scan(objects, Vector3.zero, player.transform, 10f, children,
                name => name.ParseInternalName(), id => false).Render(10f, children).Split('\n').Skip(1).Select(line => line.Split(':')[0]));
            Assert.Equal("Rock,Net,Edge", Ids(false));
            Assert.Equal("Rock,Branch,Net,Edge", Ids(true));
            foreach (var made in objects) Object.Destroy(made);
            // Parsing trims the surrounding spaces and drops the "(Clone)" suffix, which is how
            // "Rock(Clone)" appears as "Rock".
            Assert.Equal("Rock", " Rock (Clone) ".ParseInternalName());
        }
    }
}
