/*
 * Covers generated-zone pin scans between a dedicated server and a client, and the pieces behind
 * them. Join starts a server ExampleHost holding the world and a client with no world, then
 * returns both outputs. The other tests drive the wire protocol, the response tracker, the request
 * policy and the request limiter directly. Their numbers show the caps: 32 entries of up to 128
 * characters per packet, 2000 entries per request, 128 horizontal units of centre offset, a radius
 * of up to 1100, and peers spaced 15 seconds apart with at most two at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AutoMapPins.Discovery;
using AutoMapPins.Tests.Support;
using UnityEngine;
using Xunit;
using Entry = AutoMapPins.Discovery.GeneratedPinWireProtocol.Entry;

namespace AutoMapPins.Tests
{
    public class RemoteScanTests
    {
        /// <summary>A server holding the world, and a client with none typing the lines.</summary>
        private static (string Client, string Server) Join(string world, string serverSettings, string lines)
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped so the
            // server process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            using var server = new ExampleHost(world, null, serverSettings);
            using var client = new ExampleHost("", null, "[Discovery]\nDiscoveryRadiusSource = ConfigOnly\nFallbackDiscoveryRadius = 400\n");
            using var process = server.Start("--server", port);
            // Keeps the server running long enough for the client's whole session.
            process.StandardInput.WriteLine("wait 120");
            string line;
            // Reads server output until it reports being loaded, so the client never connects
            // before the server listens.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("AutoMapPins loaded")) { }
            var output = client.Run(lines, "--connect", port);
            // The server only ends when killed; its remaining output is read afterwards.
            process.Kill(true);
            process.WaitForExit();
            return (output, process.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void ClientPinsTheServersObjectsWithinItsRadius()
        {
            // The client's radius is 400: the mushroom at 300 and the bush at (120, 80) are
            // inside, and the flint at 450 is not.
            var (client, server) = Join("Pickable_Mushroom pickable 300 0 0\nRaspberryBush pickable 120 0 80\n" +
                "Pickable_Flint pickable 450 0 0\nPickable_Driftwood pickable 200 0 0\n", null, "wait 5\npins\ngoto 5000 5000\nwait 1\npins");
            Assert.Contains("generated-zone dedicated server supports remote pin scans", client);
            Assert.Contains("remote generated-zone scan complete: items 2, truncated False", client);
            Assert.Contains("2 pins\npin \"Raspberries\" (120.00, 0.00, 80.00) Berry 32x32\npin \"Mushroom\" (300.00, 0.00, 0.00) Mushroom", client);
            // After moving 5000 away the client drops both remote pins.
            Assert.Contains("player at (5000.00, 0.00, 5000.00)\n0 pins", client);
            Assert.Matches(@"remote generated-zone scan peer \d+: sectors \d+, examined 3, candidates 2, sent 2, truncated False", server);
        }

        [Fact]
        public void ClientOfAServerWithTheSettingOffWarnsAfterThreeHellos()
        {
            // The server has scanning disabled, so it never acknowledges the client's capability
            // check.
            var (client, server) = Join("Pickable_Mushroom pickable 30 0 0\n", "[Discovery]\nDiscoverGeneratedZonePins = false\n", "wait 15\npins\nwait 6\npins");
            const string warning = "generated-zone server capability not yet confirmed; no scan until acknowledged";
            Assert.Single(Regex.Matches(client, warning));
            // The single warning comes only after the first listing at 15 seconds, and no pin is
            // ever shown.
            Assert.True(client.IndexOf("0 pins", StringComparison.Ordinal) < client.IndexOf(warning, StringComparison.Ordinal), client);
            Assert.DoesNotContain("supports remote pin scans", client);
            Assert.DoesNotContain("1 pins", client);
            Assert.DoesNotContain("remote generated-zone scan", server);
        }

        /// <summary>
        /// Every entry shares ZDOID(1, 2) and lies on z 0; y is the height.
        /// </summary>
        private static Entry Rock(float x, float y = 0f, string prefab = "Rock") => new Entry(new ZDOID(1, 2), prefab, new Vector3(x, y, 0f));

        [Fact]
        public void WireProtocolRoundTripsAndRejectsMalformedPackets()
        {
            Assert.True(GeneratedPinWireProtocol.TryDecode(GeneratedPinWireProtocol.Encode(7, 3, true, true, new[] { Rock(1.5f, 2f), Rock(-4f, 0f, "Tree") }),
                out var id, out var sequence, out var final, out var truncated, out var entries));
            Assert.Equal((7, 3, true, true), (id, sequence, final, truncated));
            Assert.Equal(new[] { "1:2 Rock (1.50, 2.00, 0.00)", "1:2 Tree (-4.00, 0.00, 0.00)" }, entries.Select(e => $"{e.Id} {e.Prefab} {e.Position}"));

            // Builds a packet by hand in the encoder's field order: version, request id 5,
            // sequence 0, final, truncated, count, then id, prefab and position per entry, with an
            // optional extra int after them.
            ZPackage Raw(int version = 1, bool isFinal = true, bool isTruncated = false, int count = 1, string prefab = "Rock", float x = 1f, bool trailing = false)
            {
                var package = new ZPackage();
                package.Write(version);
                package.Write(5);
                package.Write(0);
                package.Write(isFinal);
                package.Write(isTruncated);
                package.Write(count);
                for (int i = 0; i < count; i++)
                {
                    package.Write(new ZDOID(1, (uint)i));
                    package.Write(prefab);
                    package.Write(new Vector3(x, 0f, 0f));
                }
                if (trailing) package.Write(0);
                return package;
            }
            bool Decodes(ZPackage package) => GeneratedPinWireProtocol.TryDecode(package, out _, out _, out _, out _, out _);
            // 32 entries with 128-character prefabs are the largest accepted packet.
            Assert.True(Decodes(Raw(count: 32, prefab: new string('a', 128))));
            // Refused: unknown version, truncated but not final, trailing bytes, 33 entries, a
            // blank prefab, 129 characters, a NaN position, and 128 euro signs (three bytes each
            // in UTF-8) in 32 entries, so a byte limit applies beyond character count.
            foreach (var bad in new[] { Raw(version: 2), Raw(isFinal: false, isTruncated: true), Raw(trailing: true), Raw(count: 33),
                         Raw(prefab: " "), Raw(prefab: new string('a', 129)), Raw(x: float.NaN), Raw(count: 32, prefab: new string('\u20ac', 128)) })
                Assert.False(Decodes(bad));
            var whole = Raw(count: 2).GetArray();
            // A packet cut 4 bytes short fails and yields no entries, never a partial list.
            Assert.False(GeneratedPinWireProtocol.TryDecode(new ZPackage(whole.Take(whole.Length - 4).ToArray()), out _, out _, out _, out _, out entries));
            Assert.Empty(entries);

            // The encoder refuses the same oversized or non-finite input by throwing.
            Assert.Throws<ArgumentOutOfRangeException>(() => GeneratedPinWireProtocol.Encode(1, 0, true, false, Enumerable.Repeat(Rock(1f), 33).ToList()));
            Assert.Throws<ArgumentException>(() => GeneratedPinWireProtocol.Encode(1, 0, true, false, new[] { Rock(float.PositiveInfinity) }));
            Assert.Throws<ArgumentException>(() => GeneratedPinWireProtocol.Encode(1, 0, true, false, Enumerable.Repeat(Rock(1f, 0f, new string('\u20ac', 128)), 32).ToList()));
        }

        [Fact]
        public void TrackerAcceptsOneRequestsBatchesInOrderWithinRadiusAndTotal()
        {
            var tracker = new GeneratedPinResponseTracker();
            // Request 3 centred at x 100 with radius 50. Rock(140, 900) is 40 away across the
            // ground, and its height is ignored.
            tracker.Begin(3, new Vector3(100f, 0f, 0f), 50f);
            var one = new[] { Rock(140f, 900f) };
            // Refused: sequence 1 before 0, the wrong request id, x 151 (51 away), and truncated
            // without final.
            Assert.False(tracker.TryAccept(3, 1, false, false, one, out _));
            Assert.False(tracker.TryAccept(4, 0, false, false, one, out _));
            Assert.False(tracker.TryAccept(3, 0, false, false, new[] { Rock(151f) }, out _));
            Assert.False(tracker.TryAccept(3, 0, false, true, one, out _));
            Assert.True(tracker.TryAccept(3, 0, false, false, one, out var complete));
            Assert.False(complete);
            // A repeated sequence is refused, and nothing is accepted after the final batch.
            Assert.False(tracker.TryAccept(3, 0, false, false, one, out _));
            Assert.True(tracker.TryAccept(3, 1, true, false, one, out complete));
            Assert.True(complete);
            Assert.False(tracker.TryAccept(3, 2, true, false, one, out _));

            // Begin starts a fresh request, dropping the previous one's state.
            tracker.Begin(4, Vector3.zero, 100f);
            var full = Enumerable.Repeat(Rock(1f), 32).ToList();
            // 62 full batches hold 1984 entries. A batch of 17 would reach 2001 and is refused,
            // while 16 reaches exactly 2000.
            for (int sequence = 0; sequence < 62; sequence++) Assert.True(tracker.TryAccept(4, sequence, false, false, full, out _));
            Assert.False(tracker.TryAccept(4, 62, false, false, full.Take(17).ToList(), out _));
            // The refused batch did not use up sequence 62, so it is retried under the same
            // number.
            Assert.True(tracker.TryAccept(4, 62, false, false, full.Take(16).ToList(), out _));
            Assert.True(tracker.TryAccept(4, 63, true, true, new Entry[0], out complete));
            // A final batch marked truncated is accepted but does not count as complete.
            Assert.False(complete);
        }

        [Fact]
        public void PolicyBoundsTheCenterAndRadiusAndLimiterSpacesPeers()
        {
            var peer = new Vector3(1000f, 0f, -1000f);
            // The requested centre is offset dx, dz from the peer and raised 300; only the
            // horizontal offset is limited.
            bool Valid(float dx, float dz, float radius = 500f, int id = 1) =>
                GeneratedPinRequestPolicy.TryValidate(id, peer + new Vector3(dx, 300f, dz), peer, radius, out _);
            // (100, 78) is about 126.8 away and passes; (100, 80) is about 128.06 and fails, so
            // the horizontal offset limit is 128.
            Assert.True(Valid(128f, 0f) && Valid(100f, 78f) && Valid(0f, 0f, 1100f));
            Assert.False(Valid(100f, 80f) || Valid(0f, -128.5f) || Valid(0f, 0f, 1100.5f) || Valid(0f, 0f, 0f) ||
                         Valid(0f, 0f, float.NaN) || Valid(0f, 0f, id: 0));
            // A centre at x 32800 is refused even though the peer is only 40 away.
            Assert.False(GeneratedPinRequestPolicy.TryValidate(1, new Vector3(32800f, 0f, 0f), new Vector3(32760f, 0f, 0f), 100f, out _));

            var limiter = new GeneratedPinRequestLimiter();
            // Arguments are peer id and time. A peer with an open request can't begin another, and
            // a third peer at once is refused.
            Assert.True(limiter.TryBegin(1, 100f));
            Assert.False(limiter.TryBegin(1, 200f));
            Assert.True(limiter.TryBegin(2, 100f));
            Assert.False(limiter.TryBegin(3, 100f));
            limiter.End(1);
            // After End, peer 1 waits 15 seconds from its last start: 114.9 is refused, 115 is
            // allowed.
            Assert.False(limiter.TryBegin(1, 114.9f));
            Assert.True(limiter.TryBegin(3, 100f));
            limiter.End(3);
            Assert.True(limiter.TryBegin(1, 115f));
            limiter.End(1);
            // A time earlier than the peer's last start is refused as well.
            Assert.False(limiter.TryBegin(1, 50f));
            // Prune keeps only the listed peers, so peers 2 and 3 lose their open slot and spacing
            // and can begin again at 101.
            limiter.Prune(new HashSet<long> { 1 });
            Assert.True(limiter.TryBegin(2, 101f));
            Assert.True(limiter.TryBegin(3, 101f));
            // Forgetting peer 3 frees its slot, and forgetting peer 1 clears its spacing, so 116
            // is allowed only one second after 115.
            limiter.Forget(3);
            limiter.Forget(1);
            Assert.True(limiter.TryBegin(1, 116f));
        }
    }
}
