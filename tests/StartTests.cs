using System.IO;
using AutoMapPins.Tests.Support;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoMapPins.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsThePluginAndWritesItsSettings()
        {
            using var host = new ExampleHost("Pickable_Mushroom pickable 5 0 3\n");
            var output = host.Run("");
            Assert.Contains("[Info   :AutoMapPins] AutoMapPins loaded", output);
            var settings = File.ReadAllText(Path.Combine(host.ConfigPath, "AutoMapPins.cfg"));
            Assert.Contains("FallbackDiscoveryRadius = 100", settings);
        }
    }
}
