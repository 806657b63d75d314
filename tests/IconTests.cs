/*
 * Checks the plug-in's icon handling at two levels: end to end, through an example host process
 * driven over standard input and output, and directly against Assets, IconConfigStorage and
 * IconReloadThrottle. Each test points Paths.ConfigPath at its own temporary folder, and Dispose
 * reloads icons from a new IconConfigFile before deleting that folder, so sprites loaded by one
 * test are not seen by the next. Host tests write fake PNG headers and icon YAML, type commands,
 * and read output up to an echoed marker. Edits sleep briefly so the host's file watcher can queue
 * the change before the next commands arrive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AutoMapPins.Config;
using AutoMapPins.Data;
using AutoMapPins.Icons;
using AutoMapPins.Tests.Support;
using BepInEx;
using Xunit;

namespace AutoMapPins.Tests
{
    public class IconTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so every test starts with an
        /// empty folder of its own.
        /// </summary>
        private readonly string _config = Directory.CreateTempSubdirectory("amp-icons").FullName;

        public IconTests()
        {
            Paths.ConfigPath = _config;
            AutoMapPinsPlugin.Log = new BepInEx.Logging.ManualLogSource("test");
        }

        public void Dispose()
        {
            // Assets keeps its loaded icons in static state, so they are reset before the files
            // behind them are removed.
            Assets.LoadIcons(new IconConfigFile());
            Directory.Delete(_config, true);
        }

        /// <summary>A PNG signature and IHDR chunk of a square image, all the stand-in reads.</summary>
        private static void Png(string path, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, (byte)size, 0, 0, 0, (byte)size, 8, 6, 0, 0, 0 });
        }

        /// <summary>Types the lines, then reads what the host prints until it echoes a marker line.</summary>
        private static string Say(Process host, string lines)
        {
            // The host echoes the marker line after the typed lines, which is how the loop below
            // knows this batch of output is complete.
            host.StandardInput.Write(lines + "\nsaid-end\n");
            var output = new StringBuilder();
            while (true)
            {
                var line = host.StandardOutput.ReadLineAsync();
                // Each read is bounded at 60 seconds, so a hung host fails the test with
                // everything printed so far instead of blocking forever.
                Assert.True(line.Wait(60_000), "the host stopped answering:\n" + output);
                // A null line means the host closed its output, which also ends the read.
                if (line.Result == null || line.Result.Contains("said-end")) return output.ToString();
                output.AppendLine(line.Result);
            }
        }

        /// <summary>Rewrites the icon YAML while the host waits for input, then types the lines.</summary>
        private static string Edit(Process host, string yaml, string text, string lines)
        {
            File.WriteAllText(yaml, text);
            Thread.Sleep(500); // lets the watcher's events reach the frame loop's queue
            return Say(host, lines);
        }

        [Fact]
        public void CustomIconReloadsWhileTheHostRunsAndKeepsTheLastGoodOnBrokenEdits()
        {
            using var host = new ExampleHost("Pickable_Mushroom pickable 5 0 3\n", "Pickable_Mushroom: { name: Shroomy, icon: Shroom, isActive: true }\n");
            var yaml = Path.Combine(host.ConfigPath, "AutoMapPins.icons.yaml");
            // Both images exist before the host starts, so the first load already finds shroom.png
            // and only the YAML changes afterwards.
            Png(Path.Combine(host.ConfigPath, "icons/shroom.png"), 16);
            Png(Path.Combine(host.ConfigPath, "icons/other.png"), 24);
            File.WriteAllText(yaml, "icons: {Shroom: {path: icons/shroom.png}}");
            using var process = host.Start();
            // The trailing space lets the expected size follow the icon name directly, for example
            // "Shroom 16x16".
            const string pin = "pin \"Shroomy\" (5.00, 0.00, 3.00) Shroom ";

            Assert.Contains(pin + "16x16", Say(process, "pins"));
            // "wait 1" gives the host a second of frames, which is more than the 0.35 s reload
            // delay the throttle test expects, so the pin shows other.png at 24x24.
            Assert.Contains(pin + "24x24", Edit(process, yaml, "icons: {Shroom: {path: icons/other.png}}", "wait 1\npins"));
            var broken = Edit(process, yaml, "icons: [", "wait 1\npins");
            // Unparsable YAML leaves the 24x24 icon from the previous good load in place.
            Assert.Contains("[Warning:AutoMapPins] keeping last-known-good", broken);
            Assert.Contains(pin + "24x24", broken);
            // One failed load, then three retries a second apart.
            var missing = Edit(process, yaml, "icons: {Shroom: {path: icons/gone.png}}", "wait 4\npins");
            // After the third retry the throttle gives up, as the throttle test below shows, so
            // "wait 4" sees exactly four warnings and no fifth.
            Assert.Equal(4, Regex.Matches(missing, @"\[Warning:AutoMapPins\] Unable to load icons").Count);
            Assert.Contains(pin + "24x24", missing);
            // Closing input ends the host's command loop, so it can exit.
            process.StandardInput.Close();
            process.WaitForExit(10_000);
        }

        [Fact]
        public void VanillaOverrideSwapsThePickerButtonAndRemovingItPutsTheGamesBack()
        {
            using var host = new ExampleHost("");
            var yaml = Path.Combine(host.ConfigPath, "AutoMapPins.icons.yaml");
            Png(Path.Combine(host.ConfigPath, "icons/mine.png"), 16);
            File.WriteAllText(yaml, "vanillaOverrides: {Icon0: {path: icons/mine.png}}");
            using var process = host.Start();
            // Only Icon0 is replaced by the 16x16 custom image, and Icon1 keeps the game's sprite.
            Assert.Contains("picker: Icon0 16x16, game:Icon1,", Say(process, "pins"));
            // An empty override map brings the game's own sprite back for Icon0.
            Assert.Contains("picker: game:Icon0, game:Icon1,", Edit(process, yaml, "vanillaOverrides: {}", "wait 1\npins"));
            process.StandardInput.Close();
            process.WaitForExit(10_000);
        }

        [Fact]
        public void PinNamingABuiltInIconShowsThatResource()
        {
            using var host = new ExampleHost("RaspberryBush pickable 5 0 3\nPickable_Mushroom pickable 8 0 3\nPickable_Flint pickable 2 0 3\n",
                "RaspberryBush: { name: R, icon: Berry, isActive: true }\nPickable_Mushroom: { name: M, icon: Mushroom48, isActive: true }\n" +
                "Pickable_Flint: { name: F, isActive: true }\n");
            var output = host.Run("pins");
            // A pin without an icon gets no sprite, once.
            Assert.Contains("3 pins", output);
            Assert.Contains("pin \"F\" (2.00, 0.00, 3.00) -", output);
            // Built-in icons come in their own sizes: 32x32 for Berry and 48x48 for Mushroom48.
            Assert.Contains("pin \"R\" (5.00, 0.00, 3.00) Berry 32x32", output);
            Assert.Contains("pin \"M\" (8.00, 0.00, 3.00) Mushroom48 48x48", output);
        }

        [Fact]
        public void PinSpriteIsTheCustomIconElseTheBuiltInAndAFailedLoadReplacesNothing()
        {
            Png(Path.Combine(_config, "a.png"), 16);
            Png(Path.Combine(_config, "b.png"), 24);
            File.WriteAllText(Path.Combine(_config, "bad.png"), "not a png");
            // Builds an IconConfigFile from name and path pairs. An odd trailing element is
            // dropped by the integer division.
            IconConfigFile Icons(params string[] nameAndPath) => new IconConfigFile
            {
                Icons = Enumerable.Range(0, nameAndPath.Length / 2)
                    .ToDictionary(i => nameAndPath[2 * i], i => new CustomIconConfig { Path = nameAndPath[2 * i + 1] })
            };

            // With no custom icons, Berry resolves to the built-in 32-pixel sprite, while Shroom,
            // which is neither custom nor built in, gives null.
            Assert.True(Assets.LoadIcons(Icons()));
            Assert.Equal(32, Assets.GetPinSprite("Berry").texture.width);
            Assert.Null(Assets.GetPinSprite("Shroom"));
            Assert.True(Assets.LoadIcons(Icons("Berry", "a.png")));
            Assert.Equal(16, Assets.GetPinSprite("Berry").texture.width);
            Assert.False(Assets.LoadIcons(Icons("Berry", "b.png", "Other", "bad.png")));
            // A missing file also fails the load and leaves the earlier 16-pixel Berry in place.
            Assert.False(Assets.LoadIcons(Icons("Berry", "gone.png")));
            Assert.Equal(16, Assets.GetPinSprite("Berry").texture.width);
            // Once every path loads again, the replacement goes through.
            Assert.True(Assets.LoadIcons(Icons("Berry", "b.png")));
            Assert.Equal(24, Assets.GetPinSprite("Berry").texture.width);
        }

        [Fact]
        public void StorageMergesInOrdinalPathOrderLaterWinsAndANullSectionKeepsTheEarlierOne()
        {
            // Ordinal puts "B" before "a"; a culture order would not.
            File.WriteAllText(Path.Combine(_config, "AutoMapPins.icons.B.yaml"),
                "icons: {X: {path: b.png}, Y: {path: y.png}}\nvanillaOverrides: {Icon0: {path: o.png}}");
            // Read order is B then a. X therefore ends as a.png, Y survives from B because a has
            // no Y, and the overrides survive because a has no vanillaOverrides section.
            File.WriteAllText(Path.Combine(_config, "AutoMapPins.icons.a.yaml"), "icons: {X: {path: a.png}}");
            // The storage reads from the ConfigPath the constructor set to this test's folder.
            var storage = new IconConfigStorage("AutoMapPins");
            var merged = storage.ReadIconConfigFiles();
            storage.Dispose();
            Assert.Equal("a.png", merged.Icons["X"].Path);
            Assert.Equal("y.png", merged.Icons["Y"].Path);
            Assert.Equal("o.png", merged.VanillaOverrides["Icon0"].Path);
        }

        [Fact]
        public void StorageKeepsTheLastGoodContentThroughBrokenEditsAndForTwoSecondsOfAMissingFile()
        {
            // The injected clock only moves when the test changes now, so the grace period can be
            // stepped through exactly.
            var now = new DateTime(2024, 1, 1);
            var file = Path.Combine(_config, "AutoMapPins.icons.yaml");
            var storage = new IconConfigStorage("AutoMapPins", () => now);
            // When no file supplies an icons section, Icons is null and the whole expression gives
            // null.
            string Read() => storage.ReadIconConfigFiles().Icons?["X"].Path;
            const string good = "icons: {X: {path: good.png}}";

            File.WriteAllText(file, good);
            Assert.Equal("good.png", Read());
            File.WriteAllText(file, "icons: [");
            Assert.Equal("good.png", Read());
            // Whitespace-only content counts as a broken edit, like the unparsable YAML above.
            File.WriteAllText(file, " \n");
            Assert.Equal("good.png", Read());
            File.Delete(file);
            // A file that has just gone missing keeps its last good content at first.
            Assert.Equal("good.png", Read());
            // Back at 1 s and gone again: the grace restarts at 2.5 s.
            now = now.AddSeconds(1);
            File.WriteAllText(file, good);
            Read();
            File.Delete(file);
            now = now.AddSeconds(1.5);
            // The file was first seen missing at 2.5 s, so the grace is still running here.
            Assert.Equal("good.png", Read());
            // The storage reports that a missing file is still within its grace, so the caller
            // knows to read again later.
            Assert.True(storage.HasPendingMissingFiles);
            now = now.AddSeconds(2);
            // At 4.5 s, two seconds after the file was first seen missing, the grace has run out
            // and its content is dropped.
            Assert.Null(Read());
            Assert.False(storage.HasPendingMissingFiles);
            storage.Dispose();
        }

        [Fact]
        public void ThrottleWaits035SecondsAndRetriesThreeTimesAChangeASecondAfterEachFailure()
        {
            var throttle = new IconReloadThrottle();
            // A change at 10 s is expected to become due 0.35 s later, at 10.35 s, so 10.3 is too
            // early and 10.4 is due.
            throttle.ScheduleChange(10f);
            Assert.False(throttle.TryConsume(10.3f));
            Assert.True(throttle.TryConsume(10.4f));
            // A consumed change does not fire again without a new schedule.
            Assert.False(throttle.TryConsume(20f));
            for (var failure = 11f; failure < 14f; failure++)
            {
                // Failures at 11, 12 and 13 s each set a retry one second later, so 0.95 s after a
                // failure is too early and 1.05 s is due.
                Assert.True(throttle.RetryAfterFailure(failure));
                Assert.False(throttle.TryConsume(failure + 0.95f));
                Assert.True(throttle.TryConsume(failure + 1.05f));
            }
            // The fourth failure in a row finds the three retries used up.
            Assert.False(throttle.RetryAfterFailure(14f));
            throttle.Schedule(15f);
            // A plain Schedule does not restore the retry budget, but the ScheduleChange below
            // does.
            Assert.False(throttle.RetryAfterFailure(15f));
            throttle.ScheduleChange(20f);
            Assert.True(throttle.RetryAfterFailure(20f));
            // Clear drops both the pending reload and the retry budget.
            throttle.Clear();
            Assert.False(throttle.TryConsume(30f));
            Assert.False(throttle.RetryAfterFailure(30f));
        }
    }
}
