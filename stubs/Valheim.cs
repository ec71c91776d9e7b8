// Stand-in for the Valheim server with one connected client: objects (ZDOs) and their packets, routed
// RPCs, and the content the plug-in touches (14 crops, a tree sapling, their seeds, the private chest).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A plain multiply-add hash, not the game's own GetStableHashCode algorithm, so prefab and item
/// hashes here differ from the game's values.
/// </summary>
public static class StringExtensionMethods{public static int GetStableHashCode(this string s){var h=17;foreach(var c in s)h=h*31+c;return h;}}
public record struct Vector2i(int x,int y);
public record struct ZDOID(long UserID,uint ID){public static readonly ZDOID None=default;public bool IsNone()=>this==None;}
public static class ZDOVars{public const string s_creator="creator",s_plantTime="plantTime",s_addedDefaultItems="addedDefaultItems",s_items="items",s_playerID="playerID";}
public static class MessageHud{public enum MessageType{TopLeft=1}}
public static class ZoneSystem{public static Vector2i GetZone(Vector3 p)=>new((int)Math.Floor((p.x+32)/64),(int)Math.Floor((p.z+32)/64));}

public sealed class ZDO(ZDOID id,int prefab,Vector3 position,Quaternion rotation,long owner)
{
    public readonly ZDOID m_uid=id;
    private readonly Dictionary<string,object> values=new();
    public int GetPrefab()=>prefab;
    public Vector3 GetPosition()=>position;
    public void SetPosition(Vector3 p)=>position=p;
    public Quaternion GetRotation()=>rotation;
    public long GetOwner()=>owner;
    public void SetOwner(long uid)=>owner=uid;
    public T Get<T>(string name)=>values.TryGetValue(name,out var v)?(T)v:default;
    public long GetLong(string name)=>Get<long>(name);
    public void Set(string name,object value)=>values[name]=value;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID=Random.Shared.NextInt64(1,long.MaxValue);
    public readonly Dictionary<ZDOID,ZDO> m_objectsByID=new();
    private uint nextID;
    public static long GetSessionID()=>instance.m_sessionID;
    public ZDO GetZDO(ZDOID id)=>m_objectsByID.GetValueOrDefault(id);
    public ZDO CreateNewZDO(int prefab,Vector3 position,Quaternion rotation){var id=new ZDOID(m_sessionID,++nextID);return m_objectsByID[id]=new(id,prefab,position,rotation,m_sessionID);}
    public bool DestroyZDO(ZDO zdo)=>m_objectsByID.Remove(zdo.m_uid);
    public void FindSectorObjects(Vector2i sector,int area,List<ZDO> sectorObjects)
        =>sectorObjects.AddRange(m_objectsByID.Values.Where(z=>ZoneSystem.GetZone(z.GetPosition()) is var g&&Math.Abs(g.x-sector.x)<=area&&Math.Abs(g.y-sector.y)<=area));
    // Removed ids, then per object its id, revisions, owner, position and data (prefab, rotation,
    // long values) until ZDOID.None. Creates the objects it doesn't know yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc,ZPackage pkg)
    {
        for(var n=pkg.ReadInt();n>0;n--)pkg.ReadZDOID();
        for(var id=pkg.ReadZDOID();!id.IsNone();id=pkg.ReadZDOID())
        {
            pkg.ReadUShort();pkg.ReadUInt();var owner=pkg.ReadLong();var position=pkg.ReadVector3();var data=new ZPackage();pkg.ReadPackage(ref data);
            // Unlike the game, which applies a newer revision of a known object, an object already
            // known is skipped here, so later owner, position or data changes in a packet are
            // dropped.
            if(GetZDO(id)!=null)continue;
            var prefab=data.ReadInt();var euler=data.ReadVector3();
            var z=m_objectsByID[id]=new(id,prefab,position,Quaternion.Euler(euler.x,euler.y,euler.z),owner);
            for(var n=data.ReadInt();n>0;n--)z.Set(data.ReadString(),data.ReadLong());
        }
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream stream=new();private readonly BinaryWriter w;private readonly BinaryReader r;
    public ZPackage(){w=new(stream);r=new(stream);}
    public ZPackage(byte[] data):this(){stream.Write(data);stream.Position=0;}
    public byte[] GetArray()=>stream.ToArray();
    public void Write(int v)=>w.Write(v);
    public void Write(uint v)=>w.Write(v);
    public void Write(ushort v)=>w.Write(v);
    public void Write(long v)=>w.Write(v);
    public void Write(string v)=>w.Write(v);
    public void Write(ZDOID v){w.Write(v.UserID);w.Write(v.ID);}
    public void Write(Vector3 v){w.Write(v.x);w.Write(v.y);w.Write(v.z);}
    public void Write(ZPackage v){var d=v.GetArray();w.Write(d.Length);w.Write(d);}
    public int ReadInt()=>r.ReadInt32();
    public uint ReadUInt()=>r.ReadUInt32();
    public ushort ReadUShort()=>r.ReadUInt16();
    public long ReadLong()=>r.ReadInt64();
    public string ReadString()=>r.ReadString();
    public ZDOID ReadZDOID()=>new(r.ReadInt64(),r.ReadUInt32());
    public Vector3 ReadVector3()=>new(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
    public void ReadPackage(ref ZPackage pkg)=>pkg=new(r.ReadBytes(r.ReadInt32()));
}

// A client's connection: the server gets a copy of the bytes sent.
public sealed class ZRpc{public void Send(ZPackage pkg)=>ZDOMan.instance.RPC_ZDOData(this,new(pkg.GetArray()));}

public sealed class ZNet
{
    public static ZNet instance;
    private readonly List<ZNetPeer> peers=new();
    /// <summary>
    /// Always true in this stub; in the game it reports whether this instance is the server.
    /// </summary>
    public bool IsServer()=>true;
    public List<ZNetPeer> GetPeers()=>peers;
    /// <summary>
    /// Unlike the game's synchronised network time, this is a fixed start plus the stub's frame
    /// clock, so plant times depend only on how many frames have run.
    /// </summary>
    public DateTime GetTime()=>new DateTime(2026,1,1).AddSeconds(Time.realtimeSinceStartup);
    // A new world on a new server, with no peer yet.
    public static void StartServer(){instance=new();ZDOMan.instance=new();ZRoutedRpc.instance=new();ObjectDB.instance=new();ZNetScene.instance=new();}
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>
    /// Delivery is immediate and reaches only a connected peer whose id matches. The game treats
    /// target 0 as everybody and broadcasts, but here no peer has id 0, so such a call reaches no
    /// one.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID,ZDOID targetZDO,string methodName,params object[] parameters)
        =>ZNet.instance.GetPeers().FirstOrDefault(p=>p.m_uid==targetPeerID)?.OnRoutedRPC(ZDOMan.GetSessionID(),targetZDO,methodName,parameters);
}

// The client, as a connected peer: it sends its player and plantings, carries seeds, and answers
// routed RPCs on the chests sent to it as the game's client does.
public sealed class ZNetPeer(long playerID,string playerName)
{
    public readonly ZRpc m_rpc=new();
    public readonly long m_uid=Random.Shared.NextInt64(1,long.MaxValue),PlayerID=playerID;
    public readonly string m_playerName=playerName;
    public bool m_ready=true;
    public readonly Dictionary<string,int> Seeds=new();
    public readonly List<string> Messages=new();
    public readonly HashSet<ZDOID> Received=new();
    private float yaw;private uint nextID;
    public bool IsReady()=>m_ready;
    // Joins and sends the player object, standing at position facing yaw degrees.
    public void Connect(Vector3 position,float yaw){this.yaw=yaw;ZNet.instance.GetPeers().Add(this);Send("Player",position,m_uid,m_uid,(ZDOVars.s_playerID,PlayerID));}
    public ZDOID Plant(string prefab,Vector3 position)=>Send(prefab,position,m_uid,m_uid,(ZDOVars.s_creator,PlayerID),(ZDOVars.s_plantTime,ZNet.instance.GetTime().Ticks));
    // Sends one new object, facing the player's way, as a ZDOData packet of its own.
    public ZDOID Send(string prefab,Vector3 position,long userID,long owner,params (string name,long value)[] values)
    {
        var id=new ZDOID(userID,++nextID);var data=new ZPackage();data.Write(prefab.GetStableHashCode());data.Write(new Vector3(0,yaw,0));data.Write(values.Length);
        foreach(var (name,value) in values){data.Write(name);data.Write(value);}
        var pkg=new ZPackage();pkg.Write(0);pkg.Write(id);pkg.Write((ushort)0);pkg.Write(0u);pkg.Write(owner);pkg.Write(position);pkg.Write(data);pkg.Write(ZDOID.None);
        m_rpc.Send(pkg);return id;
    }
    internal void OnRoutedRPC(long sender,ZDOID target,string method,object[] args)
    {
        if(method=="ShowMessage"){Messages.Add((string)args[1]);return;}
        var chest=ZDOMan.instance.GetZDO(target);if(chest==null||!Received.Contains(target))return;
        var items=chest.Get<List<ItemDrop.ItemData>>(ZDOVars.s_items)??new();
        // Stack fills the chest's stacks of a carried item up to their free room; take all empties it.
        foreach(var i in items)
        {
            var name=i.m_dropPrefab.name;var carried=Seeds.GetValueOrDefault(name);
            var moved=method switch{"RPC_StackResponse" when (bool)args[0]=>Math.Min(carried,i.m_shared.m_maxStackSize-i.m_stack),"RPC_TakeAllResponse" when (bool)args[0]=>-i.m_stack,_=>0};
            i.m_stack+=moved;Seeds[name]=carried-moved;
        }
        items.RemoveAll(i=>i.m_stack==0);
        // A chest opened at its creator's request goes to the one who asked.
        if(method=="RPC_RequestOpen"&&(long)args[0]==chest.GetLong(ZDOVars.s_creator))chest.SetOwner(sender);
    }
}

public sealed class ObjectDB{public static ObjectDB instance;public readonly Dictionary<int,GameObject> m_itemByHash=new();public GameObject GetItemPrefab(int hash)=>m_itemByHash.GetValueOrDefault(hash);}
public sealed class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<int,GameObject> prefabs=new();
    public GameObject GetPrefab(int hash)=>prefabs.GetValueOrDefault(hash);
    // Each crop and the tree sapling with the item that its piece takes, the private chest and the player.
    public ZNetScene()
    {
        foreach(var e in ("sapling_barley:Barley sapling_carrot:CarrotSeeds sapling_flax:Flax sapling_jotunpuffs:Jotunpuffs sapling_Kale:KaleSeeds sapling_magecap:Magecap sapling_oat:OatSeeds sapling_onion:OnionSeeds "
            +"sapling_poteitr:PoteitrSeeds sapling_seedcarrot:Carrot sapling_seedkale:Kale sapling_seedonion:Onion sapling_seedturnip:Turnip sapling_turnip:TurnipSeeds Beech_Sapling:BeechSeeds").Split(' ').Select(e=>e.Split(':')))
        {
            var item=(ObjectDB.instance.m_itemByHash[e[1].GetStableHashCode()]=new(e[1])).AddComponent<ItemDrop>();item.m_itemData.m_shared.m_maxStackSize=50;
            var plant=Add(e[0]);plant.AddComponent<Plant>().m_growRadius=e[0].StartsWith("sapling_")?0.5f:2;plant.AddComponent<Piece>().m_resources=[new(){m_resItem=item}];
        }
        var chest=Add("piece_chest_private").AddComponent<Container>();chest.m_width=4;chest.m_height=2;Add("Player");
    }
    private GameObject Add(string name)=>prefabs[name.GetStableHashCode()]=new(name);
}

public sealed class Plant:Component{public float m_growRadius;}
public sealed class Piece:Component{public Requirement[] m_resources;public sealed class Requirement{public ItemDrop m_resItem;}}
public sealed class Container:Component{public int m_width,m_height;}
public sealed class Inventory(int width,int height){public int GetWidth()=>width;public int GetHeight()=>height;}
public sealed class ItemDrop:Component
{
    public ItemData m_itemData=new();
    public sealed class ItemData{public SharedData m_shared=new();public int m_stack=1;public Vector2i m_gridPos;public GameObject m_dropPrefab;public ItemData Clone()=>(ItemData)MemberwiseClone();}
    public sealed class SharedData{public int m_maxStackSize=1;}
}
