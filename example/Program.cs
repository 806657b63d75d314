// The example host: plays the game's part and no more. It builds a world of ZDOs from a text file,
// creates the player and the minimap (none on a dedicated server), loads the plug-ins of a folder
// as the game's loader does, then runs frames and reads typed lines from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Host;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Shown in the "unknown" reply; these are the verbs Handle matches before it passes the
        /// line to the console.
        /// </summary>
        private const string Verbs = "goto X Z, pick X Z, regrow X Z, ship on|off, explore on|off, wait SECONDS, pins, quit, or a console command (amp ..., raiseskill ...)";
        /// <summary>
        /// A Harmony field reference to the minimap's private pin list, so "pins" can list the pins
        /// without any public accessor.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        /// <summary>
        /// Kept so that lines Handle does not match reach the console's command table, where the
        /// plug-in registers amp.
        /// </summary>
        private static Terminal _console;

        private static int Main(string[] args)
        {
            string config = "config", plugins = null, world = null;
            int server = 0, connect = 0;
            // Options come in pairs, so i steps by two, and a repeated option keeps its last
            // value; "--server 2456" sets server to 2456 and leaves connect at 0.
            for (int i = 0; i < args.Length; i += 2)
            {
                // An option without its value falls to the usage.
                switch (i + 1 < args.Length ? args[i] : "")
                {
                    case "--config": config = args[i + 1]; break;
                    case "--plugins": plugins = args[i + 1]; break;
                    case "--world": world = args[i + 1]; break;
                    case "--server": server = int.Parse(args[i + 1]); break;
                    case "--connect": connect = int.Parse(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("usage: Example [--config DIR] [--plugins DIR] [--world FILE] [--server PORT | --connect PORT]");
                        return 2;
                }
            }
            // By default, plug-ins are loaded from the build output under the folder that RepoRoot
            // finds.
            plugins ??= Path.Combine(RepoRoot(), "src", "bin", "Debug", "net10.0");

            // Must be set before any plug-in is created, because its config file path and the icon
            // paths are built from it.
            Paths.ConfigPath = Path.GetFullPath(config);
            Directory.CreateDirectory(Paths.ConfigPath);
            // Created before LoadWorld, which reads ZNetScene.instance and ZDOMan.instance.
            new ZDOMan();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            new GameObject("ZNet").AddComponent<ZNet>();
            if (server > 0) ZNet.instance.StartServer(server);
            if (connect > 0) ZNet.instance.Connect(connect);
            _console = new GameObject("Console").AddComponent<Terminal>();
            // A server port means a dedicated server, with no player and no minimap, so goto,
            // ship, explore and pins fall through to the console there.
            if (server == 0)
            {
                new GameObject("Player").AddComponent<Player>();
                new GameObject("Minimap").AddComponent<Minimap>();
            }
            // The world comes before the plug-ins, so its ZDOs exist before any plug-in's Awake.
            if (world != null) LoadWorld(world);
            Chainloader.LoadPlugins(plugins);
            // One second of frames lets every component's Update run before the first typed line.
            Frames.Run(1f);

            string line;
            // Stops at end of input or at "quit", surrounding spaces ignored.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Handle(line.Trim());
                    // Half a second of frames after each command lets the plug-in react before the
                    // next line is read; a failing line prints only its message, and the loop goes
                    // on.
                    Frames.Run(0.5f);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            Frames.Clear();
            return 0;
        }

        /// <summary>The folder holding AutoMapPins.slnx, searched upwards from the current one.</summary>
        private static string RepoRoot()
        {
            // Walks up to the filesystem root; when no folder holds the solution file, the current
            // folder is used.
            for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "AutoMapPins.slnx"))) return dir.FullName;
            return Directory.GetCurrentDirectory();
        }

        /// <summary>One object a line: `PREFAB pickable|static X Y Z`; `#` starts a comment.</summary>
        private static void LoadWorld(string file)
        {
            foreach (var raw in File.ReadAllLines(file))
            {
                // Text from the first '#' on is dropped, so "Pickable_Stone pickable 1 0 2 # rock"
                // keeps five words.
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var name = parts[0];
                // The first line of a name makes its prefab; later lines with that name add only
                // another ZDO.
                if (!ZNetScene.instance.GetPrefab(name.GetStableHashCode()))
                {
                    var prefab = new GameObject(name);
                    // Deactivated before components are added, so their Awake does not run on the
                    // prefab itself, which has no ZDO; any kind other than "pickable" gives a
                    // prefab without Pickable.
                    prefab.SetActive(false);
                    prefab.AddComponent<ZNetView>();
                    if (parts[1] == "pickable") prefab.AddComponent<Pickable>();
                    ZNetScene.instance.AddPrefab(prefab);
                }
                // X Y Z are the fourth to sixth words, and the prefab is found again by the stable
                // hash of its name.
                ZDOMan.instance.CreateNewZDO(new Vector3(Number(parts[2]), Number(parts[3]), Number(parts[4])), name.GetStableHashCode());
            }
        }

        /// <summary>
        /// Invariant culture, so "1.5" parses the same on every system locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>A sprite's name, and its texture's size when it has one.</summary>
        private static string Describe(Sprite sprite) => !sprite ? "-" : sprite.texture ? $"{sprite.name} {sprite.texture.width}x{sprite.texture.height}" : sprite.name;

        /// <summary>
        /// Each case checks its word count and any object it needs; a line that fits no case, such
        /// as "goto 1", or "goto 1 2" without a player, goes on to the console.
        /// </summary>
        private static void Handle(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var player = Player.m_localPlayer;
            switch (words[0])
            {
                case "goto" when words.Length == 3 && player:
                    // Only X and Z are typed; the height is set to 0.
                    player.transform.position = new Vector3(Number(words[1]), 0f, Number(words[2]));
                    Console.WriteLine("player at " + player.transform.position);
                    return;
                case "pick" when words.Length == 3:
                case "regrow" when words.Length == 3:
                    var spot = new Vector3(Number(words[1]), 0f, Number(words[2]));
                    // Takes the loaded pickable nearest to the spot in X and Z; for equal
                    // distances, the first one found.
                    var pickable = Object.FindObjectsOfType<Pickable>().OrderBy(p => Utils.DistanceXZ(p.transform.position, spot)).FirstOrDefault();
                    if (!pickable)
                    {
                        Console.WriteLine("no pickable loaded");
                        return;
                    }
                    // "pick" marks it picked and "regrow" clears the mark, which SetPicked also
                    // writes to the ZDO.
                    pickable.SetPicked(words[0] == "pick");
                    Console.WriteLine($"{words[0]}: {pickable.name} at {pickable.transform.position}");
                    return;
                case "ship" when words.Length == 2 && player:
                    player.SetAttachedToShip(words[1] == "on");
                    Console.WriteLine("on ship: " + player.IsAttachedToShip());
                    return;
                case "explore" when words.Length == 2 && Minimap.instance:
                    Minimap.instance.m_exploring = words[1] == "on";
                    Console.WriteLine("exploring: " + Minimap.instance.m_exploring);
                    return;
                case "wait" when words.Length == 2:
                    // Runs that many seconds of frames; "wait 3" covers at least one of the
                    // minimap's two-second exploring steps.
                    Frames.Run(Number(words[1]));
                    return;
                case "pins" when Minimap.instance:
                    var pins = Pins(Minimap.instance);
                    Console.WriteLine(pins.Count + " pins");
                    foreach (var pin in pins) Console.WriteLine($"pin \"{pin.m_name}\" {pin.m_pos} {Describe(pin.m_icon)}");
                    // The picker buttons: the Image that each selection overlay sits on.
                    var map = Minimap.instance;
                    // Listed in the order of the picker buttons.
                    var overlays = new[] { map.m_selectedIcon0, map.m_selectedIcon1, map.m_selectedIcon2, map.m_selectedIcon3, map.m_selectedIcon4, map.m_selectedIconDeath, map.m_selectedIconBoss };
                    // Each overlay's parent is its picker button, so this prints the sprite each
                    // button shows.
                    Console.WriteLine("picker: " + string.Join(", ", overlays.Select(o => Describe(o.transform.parent.GetComponent<UnityEngine.UI.Image>().sprite))));
                    return;
            }
            if (!_console.TryRunCommand(line)) Console.WriteLine($"unknown: {line} (try {Verbs}; a server has no player or minimap)");
        }
    }
}
