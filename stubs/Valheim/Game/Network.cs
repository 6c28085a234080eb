// Stand-in for Valheim's network and world data: ZPackage, ZDOID, ZDO, ZDOMan, ZNetView, ZNet
// and ZRoutedRpc. This process hosts the world as its server, or joins it as a client of a server
// that is a peer; other players are peers that exist only as names and ids, so a call sent to one
// of them is recorded for the host to print.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream, Encoding.UTF8);
        _reader = new BinaryReader(_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    public void Write(int data) => _writer.Write(data);
    public void Write(uint data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(float data) => _writer.Write(data);
    public void Write(double data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data);

    public void Write(byte[] data)
    {
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public void Write(Vector3 data)
    {
        _writer.Write(data.x);
        _writer.Write(data.y);
        _writer.Write(data.z);
    }

    public void Write(ZDOID id)
    {
        _writer.Write(id.UserID);
        _writer.Write(id.ID);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => _stream.ToArray();

    public void SetPos(int pos) => _stream.Position = pos;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

// Values are kept by the stable hash of their key, as the game does.
public class ZDO
{
    public ZDOID m_uid;
    internal string _prefab;
    internal Vector3 _position;
    internal Quaternion _rotation = Quaternion.identity;
    internal long _owner;
    internal bool _valid = true;
    internal readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, byte[]> _bytes = new Dictionary<int, byte[]>();

    /// <summary>
    /// Keys are hashed with Animator.StringToHash in this stub, while the game's ZDO uses its own
    /// stable string hash.
    /// </summary>
    internal static int Hash(string key) => Animator.StringToHash(key);

    public string GetString(string name, string defaultValue = "") => _strings.TryGetValue(Hash(name), out string v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(Hash(name), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => _bytes.TryGetValue(Hash(name), out byte[] v) ? v : defaultValue;

    public void Set(string name, string value) => _strings[Hash(name)] = value;
    public void Set(string name, int value) => Set(Hash(name), value);
    public void Set(int hash, int value) => _ints[hash] = value;
    public void Set(string name, byte[] value) => _bytes[Hash(name)] = value;

    public Vector3 GetPosition() => _position;
    public long GetOwner() => _owner;
    public void SetOwner(long uid) => _owner = uid;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
    public bool IsValid() => _valid;

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(_prefab);
        pkg.Write(_position);
        pkg.Write(_rotation._q.X);
        pkg.Write(_rotation._q.Y);
        pkg.Write(_rotation._q.Z);
        pkg.Write(_rotation._q.W);
        pkg.Write(_strings.Count);
        foreach (KeyValuePair<int, string> pair in _strings)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        pkg.Write(_ints.Count);
        foreach (KeyValuePair<int, int> pair in _ints)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        pkg.Write(_bytes.Count);
        foreach (KeyValuePair<int, byte[]> pair in _bytes)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    internal static ZDO Load(ZPackage pkg)
    {
        ZDO zdo = new ZDO { m_uid = pkg.ReadZDOID(), _prefab = pkg.ReadString(), _position = pkg.ReadVector3() };
        zdo._rotation._q = new System.Numerics.Quaternion(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            zdo._strings[pkg.ReadInt()] = pkg.ReadString();
        }
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            zdo._ints[pkg.ReadInt()] = pkg.ReadInt();
        }
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            zdo._bytes[pkg.ReadInt()] = pkg.ReadByteArray();
        }
        return zdo;
    }
}

public static class ZDOVars
{
    public static readonly int s_inUse = ZDO.Hash("InUse");
}

public class ZDOMan
{
    public static ZDOMan instance { get; internal set; }

    private static long s_sessionID;
    // Ids keep counting across sessions (the count is saved), so their order is the build order.
    internal uint _nextId = 1;
    internal readonly Dictionary<ZDOID, ZDO> _zdos = new Dictionary<ZDOID, ZDO>();

    internal ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO GetZDO(ZDOID id) => _zdos.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>
    /// Gathers every match in one call, ignores the starting index and returns true at once, so a
    /// second call adds the same ZDOs again; the game walks its sectors a part at a time and
    /// returns false until it has finished.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        zdos.AddRange(_zdos.Values.Where(z => z._prefab == prefab));
        index = _zdos.Count;
        return true;
    }

    internal ZDO CreateNewZDO(Vector3 position, Quaternion rotation, string prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, _nextId++), _prefab = prefab, _position = position, _rotation = rotation, _owner = s_sessionID };
        _zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo)
    {
        zdo._valid = false;
        _zdos.Remove(zdo.m_uid);
    }
}

public class ZNetView : MonoBehaviour
{
    // The saved ZDO the next view wakes with, when the host makes an object again from its ZDO.
    internal static ZDO s_initZDO;
    private ZDO _zdo;

    private void Awake()
    {
        if (s_initZDO != null)
        {
            _zdo = s_initZDO;
            s_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            string prefab = name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name;
            _zdo = ZDOMan.instance.CreateNewZDO(transform.position, transform.rotation, prefab);
        }
    }

    public ZDO GetZDO() => _zdo;
    public bool IsValid() => _zdo != null && _zdo.IsValid();
    public bool IsOwner() => IsValid() && _zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            _zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    internal void Destroy()
    {
        if (IsValid())
        {
            ZDOMan.instance.DestroyZDO(_zdo);
        }
        Object.Destroy(gameObject);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    internal double _time;
    // The server's peer when this process joined as a client; 0 when it is the server.
    internal long _serverPeer;
    internal readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer() => _serverPeer == 0L;

    public double GetTimeSeconds() => _time;

    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(p => p.m_uid == uid);

    public List<ZNetPeer> GetPeers() => _peers;
}

// Arguments travel as bytes, as in the game: written into a package by their types and read back
// by the types the handler was registered with.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; internal set; }

    private readonly Dictionary<string, (Type[] Types, Action<long, object[]> Call)> _handlers
        = new Dictionary<string, (Type[], Action<long, object[]>)>();

    // Calls for other players' peers, which this process doesn't run: (peer, method, arguments).
    internal readonly List<(long Target, string Method, byte[] Arguments)> SentToPeers = new List<(long, string, byte[])>();

    public void Register(string name, Action<long> f)
        => _handlers[name] = (new Type[0], (s, a) => f(s));

    public void Register<T>(string name, Action<long, T> f)
        => _handlers[name] = (new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));

    public void Register<T, U>(string name, Action<long, T, U> f)
        => _handlers[name] = (new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
        => _handlers[name] = (new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));

    // Without a target the call goes to the server: this process, or the server's peer.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance._serverPeer, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        foreach (object parameter in parameters)
        {
            WriteValue(pkg, parameter);
        }
        byte[] bytes = pkg.GetArray();
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => targetPeerID == 0L || p.m_uid == targetPeerID))
        {
            SentToPeers.Add((peer.m_uid, methodName, bytes));
        }
        if (targetPeerID == 0L || targetPeerID == ZDOMan.GetSessionID())
        {
            Receive(ZDOMan.GetSessionID(), methodName, bytes);
        }
    }

    // A routed call arriving from a peer: its arguments as bytes.
    internal void Receive(long sender, string methodName, byte[] arguments)
    {
        if (_handlers.TryGetValue(methodName, out var handler))
        {
            handler.Call(sender, ReadValues(handler.Types, arguments));
        }
    }

    internal object[] ReadValues(string methodName, byte[] arguments)
        => _handlers.TryGetValue(methodName, out var handler) ? ReadValues(handler.Types, arguments) : new object[0];

    private static object[] ReadValues(Type[] types, byte[] arguments)
    {
        ZPackage pkg = new ZPackage(arguments);
        return types.Select(t => ReadValue(pkg, t)).ToArray();
    }

    /// <summary>
    /// Only these types can be sent; others such as uint or Quaternion throw here, though the
    /// game's serializer sends both.
    /// </summary>
    private static void WriteValue(ZPackage pkg, object value)
    {
        switch (value)
        {
            case int i: pkg.Write(i); break;
            case long l: pkg.Write(l); break;
            case float f: pkg.Write(f); break;
            case double d: pkg.Write(d); break;
            case bool b: pkg.Write(b); break;
            case string s: pkg.Write(s); break;
            case Vector3 v: pkg.Write(v); break;
            case ZDOID id: pkg.Write(id); break;
            case ZPackage p: pkg.Write(p); break;
            case byte[] bytes: pkg.Write(bytes); break;
            default: throw new ArgumentException("Can't send a " + value?.GetType());
        }
    }

    private static object ReadValue(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        throw new ArgumentException("Can't read a " + type);
    }
}
