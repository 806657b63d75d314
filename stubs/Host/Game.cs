// Stand-in for the game's own classes that the plug-in calls: the player and its skills, the
// minimap (exploring around the player, pins, picker buttons), pickables and the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour { }

public class Player : Character
{
    public static Player m_localPlayer;
    private readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();
    private bool m_attachedToShip;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public bool IsAttached() => m_attachedToShip;
    public bool IsAttachedToShip() => m_attachedToShip;

    /// <summary>The host's `ship on|off`.</summary>
    public void SetAttachedToShip(bool attached) => m_attachedToShip = attached;

    public float GetSkillLevel(Skills.SkillType skill) => m_skills.TryGetValue(skill, out var level) ? level : 0f;

    /// <summary>Raises the level directly, as the console's raiseskill does, up to 100.</summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills[skill] = Math.Min(100f, GetSkillLevel(skill) + value);
}

public class Skills
{
    public enum SkillType { None, Swords, Axes, Pickaxes, WoodCutting, Jump = 100, Sneak, Run, Swim, Ride = 110 }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // Gives other values than the game's own GetStableHashCode, so hashes made on this
            // host do not match the game's prefab hashes.
            uint hash = 2166136261;
            foreach (var c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    private const float ExploreInterval = 2f;
    /// <summary>
    /// Exploring here marks 16-unit cells within the radius every two seconds, while the game's
    /// minimap marks pixels of its explored map texture.
    /// </summary>
    private const float CellSize = 16f;
    public static Minimap instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public Image m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4, m_selectedIconDeath, m_selectedIconBoss;
    public float m_exploreRadius = 100f;
    /// <summary>The host's `explore on|off`.</summary>
    public bool m_exploring = true;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly HashSet<(int, int)> m_explored = new HashSet<(int, int)>();
    private float m_nextExplore;

    private void Awake()
    {
        instance = this;
        m_nextExplore = Time.time + ExploreInterval;
        foreach (PinType type in Enum.GetValues(typeof(PinType)))
            m_icons.Add(new SpriteData { m_name = type, m_icon = new Sprite { name = "game:" + type } });
        m_selectedIcon0 = PickerButton(PinType.Icon0);
        m_selectedIcon1 = PickerButton(PinType.Icon1);
        m_selectedIcon2 = PickerButton(PinType.Icon2);
        m_selectedIcon3 = PickerButton(PinType.Icon3);
        m_selectedIcon4 = PickerButton(PinType.Icon4);
        m_selectedIconDeath = PickerButton(PinType.Death);
        m_selectedIconBoss = PickerButton(PinType.Boss);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>A picker button showing the type's icon, with the selection overlay as its child.</summary>
    private Image PickerButton(PinType type)
    {
        var button = new GameObject("Button" + type, typeof(RectTransform));
        button.AddComponent<Image>().sprite = m_icons.First(icon => icon.m_name == type).m_icon;
        var overlay = new GameObject("Selected" + type, typeof(RectTransform));
        overlay.transform.parent = button.transform;
        return overlay.AddComponent<Image>();
    }

    private void Update()
    {
        if (Time.time < m_nextExplore || !m_exploring || !Player.m_localPlayer) return;
        m_nextExplore = Time.time + ExploreInterval;
        Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Explore(Vector3 p, float radius)
    {
        int reach = (int)Math.Ceiling(radius / CellSize);
        var (cx, cz) = Cell(p);
        for (int x = cx - reach; x <= cx + reach; x++)
            for (int z = cz - reach; z <= cz + reach; z++)
                if (Utils.DistanceXZ(p, new Vector3(x * CellSize, 0f, z * CellSize)) <= radius) m_explored.Add((x, z));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsExplored(Vector3 worldPos) => m_explored.Contains(Cell(worldPos));

    private static (int, int) Cell(Vector3 p) => ((int)Math.Round(p.x / CellSize), (int)Math.Round(p.z / CellSize));

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_icon = m_icons.FirstOrDefault(icon => icon.m_name == type)?.m_icon };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Pickable : MonoBehaviour
{
    private ZNetView m_nview;
    private bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    private static readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    static Terminal()
    {
        new ConsoleCommand("raiseskill", "[skill] [amount] raises a skill", args =>
        {
            if (args.Args.Length < 3 || !Player.m_localPlayer || !float.TryParse(args.Args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
            {
                args.Context.AddString("usage: raiseskill [skill] [amount]");
                return;
            }
            // A custom skill (one the game does not name) is the stable hash of its name.
            var skill = Enum.TryParse(args.Args[1], true, out Skills.SkillType known) ? known : (Skills.SkillType)Math.Abs(args.Args[1].GetStableHashCode());
            Player.m_localPlayer.RaiseSkill(skill, amount);
            args.Context.AddString($"Skill {args.Args[1]} raised to {Player.m_localPlayer.GetSkillLevel(skill)}");
        });
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            Commands[command] = this;
        }

        internal void Run(ConsoleEventArgs args) => m_action(args);
    }

    /// <summary>
    /// Prints to standard output; the game's terminal adds the line to its on-screen text instead.
    /// </summary>
    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>Runs a typed line; false when no command has its first word.</summary>
    public bool TryRunCommand(string line)
    {
        var args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || !Commands.TryGetValue(args[0], out var command)) return false;
        command.Run(new ConsoleEventArgs { Args = args, Context = this });
        return true;
    }
}
