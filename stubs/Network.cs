// Stand-in for the host game's network (global namespace): packages, object ids, the session with its
// peers over loopback TCP, RPC frames dispatched during ZNet's update, and the prefab and instance lookup.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

/// <summary>
/// ZNet wraps each loopback socket in a ZRpc and swaps peer info on connect. In its Update it
/// dispatches the frames waiting on each socket and applies bool changes to objects found by id
/// through ZNetScene. It also drops closed peers together with their bodies. ZDO.Set pushes changed
/// bools out through ZNet, and ZPackage is the byte format of every frame and argument.
/// </summary>
public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID other && other == this;
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    internal readonly Dictionary<int, bool> m_bools = new();
    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out bool value) ? value : defaultValue;
    /// <summary>A changed value is sent to the peers.</summary>
    public void Set(int hash, bool value)
    {
        // In the game a Set stores the value and raises the object's revision, and the change
        // reaches peers later; here each changed bool is sent to every ready peer at once.
        if (m_bools.TryGetValue(hash, out bool old) && old == value) return;
        m_bools[hash] = value;
        if (ZNet.instance) ZNet.instance.SendZDO(this, hash, value);
    }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<string, GameObject> m_namedPrefabs = new();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    public GameObject FindInstance(ZDOID id) => GameObject.all.FirstOrDefault(g => g.activeInHierarchy && g.GetComponent<ZNetView>()?.GetZDO()?.m_uid == id);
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
    public void Write(bool value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(ZPackage pkg) { byte[] data = pkg.GetArray(); m_writer.Write(data.Length); m_writer.Write(data); }
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public ZPackage ReadPackage() => new(m_reader.ReadBytes(m_reader.ReadInt32()));
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();

    internal void WriteObject(object value)
    {
        switch (value)
        {
            case bool b: Write(b); break;
            case int i: Write(i); break;
            case long l: Write(l); break;
            case string s: Write(s); break;
            case ZDOID id: Write(id); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("Unsupported RPC argument " + value?.GetType());
        }
    }
    internal object Read(Type type) =>
        type == typeof(bool) ? ReadBool() : type == typeof(int) ? ReadInt() : type == typeof(long) ? ReadLong() :
        type == typeof(string) ? ReadString() : type == typeof(ZDOID) ? ReadZDOID() : type == typeof(ZPackage) ? ReadPackage() :
        throw new ArgumentException("Unsupported RPC argument " + type);
}

/// <summary>Calls by name over one connection: each call is a length-prefixed frame of the name and its arguments.</summary>
public class ZRpc
{
    private readonly Socket m_socket;
    private readonly Dictionary<string, Action<ZPackage>> m_functions = new();
    internal ZRpc(Socket socket) { m_socket = socket; socket.NoDelay = true; }

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = _ => f(this);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = p => f(this, (T)p.Read(typeof(T)));
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        // The game's ZRpc writes the stable hash of the method name; this one writes the name
        // itself, so its frames do not match the game's.
        pkg.Write(method);
        foreach (object value in parameters) pkg.WriteObject(value);
        byte[] data = pkg.GetArray();
        try { m_socket.Send(BitConverter.GetBytes(data.Length)); m_socket.Send(data); }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
    }

    /// <summary>Dispatches the frames that have arrived; false once the connection is closed.</summary>
    internal bool Update()
    {
        try
        {
            while (m_socket.Available >= 4)
            {
                var pkg = new ZPackage(Receive(BitConverter.ToInt32(Receive(4), 0)));
                string method = pkg.ReadString();
                if (!m_functions.TryGetValue(method, out Action<ZPackage> f)) continue;
                try { f(pkg); } catch (Exception e) { Console.Error.WriteLine("RPC " + method + " failed: " + e); }
            }
            return !(m_socket.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0);
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { return false; }
    }
    private byte[] Receive(int count)
    {
        var data = new byte[count];
        for (int got = 0; got < count;)
        {
            int n = m_socket.Receive(data, got, count - got, SocketFlags.None);
            if (n == 0) throw new SocketException();
            got += n;
        }
        return data;
    }
    internal void Close() => m_socket.Close();
}

public class ZSocket
{
    internal string m_hostName = "";
    /// <summary>The account id that the connection was opened with.</summary>
    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public ZSocket m_socket = new();
    public ZRpc m_rpc;
    internal bool m_ready;
    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal static long m_uid;
    internal bool m_isServer;
    internal long m_worldUID;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new();

    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; }

    private void Awake() => instance = this;
    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.Close();
        if (instance == this) instance = null;
    }

    public static long GetUID() => m_uid;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
    /// <summary>An account is admin when adminlist.txt in the working folder lists it on a line of its own.</summary>
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(World.Folder, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(line => line.Trim() == hostName);
    }
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        // Lists every other Player in the scene, while the game lists only players who have made
        // their position public.
        foreach (Character c in Character.GetAllCharacters())
            if (c is Player p && p != Player.m_localPlayer) playerList.Add(new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = p.GetZDOID() });
    }

    internal void Listen(int port) { m_listener = new TcpListener(IPAddress.Loopback, port); m_listener.Start(); }
    internal void Connect(string host, int port)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(host, port);
        Add(socket);
    }

    /// <summary>Each side sends its uid, player name, account id and character id; the other side then spawns that body.</summary>
    private void Add(Socket socket)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc(socket) };
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) =>
        {
            peer.m_uid = pkg.ReadLong(); peer.m_playerName = pkg.ReadString(); peer.m_socket.m_hostName = pkg.ReadString(); peer.m_characterID = pkg.ReadZDOID();
            peer.m_ready = true;
            if (peer.m_characterID != ZDOID.None) World.SpawnBody(peer.m_playerName, peer.m_characterID, false);
        });
        peer.m_rpc.Register<ZPackage>("ZDOBool", (rpc, pkg) =>
        {
            GameObject body = ZNetScene.instance.FindInstance(pkg.ReadZDOID());
            if (body) body.GetComponent<ZNetView>().GetZDO().m_bools[pkg.ReadInt()] = pkg.ReadBool();
        });
        m_peers.Add(peer);
        var info = new ZPackage();
        info.Write(m_uid); info.Write(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : ""); info.Write(UserInfo.GetLocalUser().UserId); info.Write(LocalPlayerCharacterID);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    internal void SendZDO(ZDO zdo, int hash, bool value)
    {
        var pkg = new ZPackage();
        pkg.Write(zdo.m_uid); pkg.Write(hash); pkg.Write(value);
        foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) peer.m_rpc.Invoke("ZDOBool", pkg);
    }

    /// <summary>Accepts new connections, dispatches arrived frames, and drops closed peers with their bodies.</summary>
    private void Update()
    {
        while (m_listener != null && m_listener.Pending()) Add(m_listener.AcceptSocket());
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_rpc.Update()) continue;
            m_peers.Remove(peer);
            peer.m_rpc.Close();
            GameObject body = ZNetScene.instance.FindInstance(peer.m_characterID);
            if (peer.m_characterID != ZDOID.None && body) UnityEngine.Object.Destroy(body);
        }
    }
}
