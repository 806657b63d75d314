// Stand-in for the game's world objects and network layer: ZDOs kept by 64 m sector, the scene
// that creates `<prefab>(Clone)` objects for ZDOs near the player and destroys far ones, and
// ZNet / ZRpc / ZPackage. In one process ZNet is a server with no peers; sockets: Transport.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    private ZDO m_zdo;

    private void Awake() => m_zdo = s_initZDO;

    public ZDO GetZDO() => m_zdo;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Vector3 m_position;
    private readonly int m_prefab;
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    internal ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; m_position = position; m_prefab = prefab; }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.Contains(this);
    public Vector3 GetPosition() => m_position;
    public int GetPrefab() => m_prefab;
    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out var value) ? value : defaultValue;
    public void Set(int hash, bool value) => m_bools[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}

public class ZDOMan
{
    private const float SectorSize = 64f;
    public static ZDOMan instance;
    private readonly Dictionary<(int, int), List<ZDO>> m_sectors = new Dictionary<(int, int), List<ZDO>>();
    private uint m_nextId;

    public ZDOMan() => instance = this;

    public static Vector2s GetSector(Vector3 p) => new Vector2s((int)Math.Floor((p.x + SectorSize / 2) / SectorSize), (int)Math.Floor((p.z + SectorSize / 2) / SectorSize));

    /// <summary>The host's world file: one ZDO per object.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        // The user part of every id is fixed at 1 in this stub. The game's ZDOMan puts its session
        // id there.
        var zdo = new ZDO(new ZDOID(1, ++m_nextId), position, prefab);
        var sector = GetSector(position);
        if (!m_sectors.TryGetValue((sector.x, sector.y), out var list)) m_sectors[(sector.x, sector.y)] = list = new List<ZDO>();
        list.Add(zdo);
        return zdo;
    }

    internal bool Contains(ZDO zdo)
    {
        var sector = GetSector(zdo.GetPosition());
        return m_sectors.TryGetValue((sector.x, sector.y), out var list) && list.Contains(zdo);
    }

    /// <summary>The ZDOs of the sectors within area of the given one; the distant ring goes to the second list.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int reach = Math.Max(distance.m_area, distantSectorObjects != null ? distance.m_distantArea : 0);
        for (int x = sector.x - reach; x <= sector.x + reach; x++)
            for (int y = sector.y - reach; y <= sector.y + reach; y++)
            {
                if (!m_sectors.TryGetValue((x, y), out var list)) continue;
                bool near = Math.Abs(x - sector.x) <= distance.m_area && Math.Abs(y - sector.y) <= distance.m_area;
                (near ? sectorObjects : distantSectorObjects).AddRange(list);
            }
    }
}

public class ZNetScene : MonoBehaviour
{
    /// <summary>Sectors around the player whose objects are loaded.</summary>
    private const int ActiveArea = 2;
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, GameObject> m_instances = new Dictionary<ZDO, GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The host's prefabs: an inactive GameObject, keyed by its name's hash.</summary>
    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    private void Update()
    {
        var near = new List<ZDO>();
        if (Player.m_localPlayer && ZDOMan.instance != null)
            ZDOMan.instance.FindSectorObjects(ZDOMan.GetSector(Player.m_localPlayer.transform.position), new SimulationDistance(ActiveArea, 0, false), near, null);
        foreach (var zdo in m_instances.Keys.Except(near).ToList())
        {
            Destroy(m_instances[zdo]);
            m_instances.Remove(zdo);
        }
        foreach (var zdo in near.Where(z => !m_instances.ContainsKey(z)))
        {
            var prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.s_initZDO = zdo;
            m_instances[zdo] = Instantiate(prefab, zdo.GetPosition());
            ZNetView.s_initZDO = null;
        }
    }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;

    public bool IsServer() => !m_client;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_peers.FirstOrDefault(peer => peer.m_server);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    internal bool m_server;
    internal Vector3 m_refPos;

    public bool IsReady() => m_uid != 0;
    public Vector3 GetRefPos() => m_refPos;
}

public partial class ZRpc
{
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, package) => f(rpc, (T)Read(package, typeof(T)));

    /// <summary>Sends the method's name hash, then each parameter.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write(method.GetStableHashCode());
        foreach (var parameter in parameters)
        {
            switch (parameter)
            {
                case int value: package.Write(value); break;
                case long value: package.Write(value); break;
                case float value: package.Write(value); break;
                case bool value: package.Write(value); break;
                case string value: package.Write(value); break;
                case Vector3 value: package.Write(value); break;
                case ZPackage value: package.Write(value); break;
                // Only these seven types are packed in this stub. The game's ZRpc also packs
                // others, such as ZDOID, so a call carrying one of those throws here only.
                default: throw new ArgumentException("unsupported parameter " + parameter);
            }
        }
        Send(package);
    }

    /// <summary>Runs a received call; unknown methods are dropped.</summary>
    internal void Receive(ZPackage package)
    {
        if (m_functions.TryGetValue(package.ReadInt(), out var function)) function(this, package);
    }

    private static object Read(ZPackage package, Type type) =>
        type == typeof(int) ? package.ReadInt() : type == typeof(long) ? package.ReadLong() :
        type == typeof(float) ? package.ReadSingle() : type == typeof(bool) ? package.ReadBool() :
        type == typeof(string) ? package.ReadString() : type == typeof(Vector3) ? package.ReadVector3() :
        type == typeof(ZPackage) ? (object)package.ReadPackage() : throw new ArgumentException("unsupported parameter " + type);
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(Vector3 data)
    {
        m_writer.Write(data.x);
        m_writer.Write(data.y);
        m_writer.Write(data.z);
    }

    public void Write(ZDOID data)
    {
        m_writer.Write(data.UserID);
        m_writer.Write(data.ID);
    }

    public void Write(ZPackage data)
    {
        var bytes = data.GetArray();
        m_writer.Write(bytes.Length);
        m_writer.Write(bytes);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public ZPackage ReadPackage()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position) throw new EndOfStreamException();
        return new ZPackage(m_reader.ReadBytes(length));
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
}
