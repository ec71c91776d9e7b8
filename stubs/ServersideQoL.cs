// Stand-in for the ServersideQoL framework: plug-in and config bases, logger, the processors that it
// initialises and drives every frame, its player and container registries, and object variables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;
using UnityEngine;

namespace ServersideQoL
{
    // Writes as BepInEx's console log does.
    public sealed class Logger(string source)
    {
        public void LogInfo(object data)=>Console.WriteLine($"[Info   :{source,10}] {data}");
        public void LogError(object data)=>Console.WriteLine($"[Error  :{source,10}] {data}");
    }
    public abstract class ConfigBase<T> where T:ConfigBase<T>
    {
        public static T Instance{get;private set;}
        public abstract ConfigEntry<bool> Enabled{get;}
        protected ConfigBase(ConfigFile cfg,Logger logger){Instance=(T)this;}
    }
    public abstract class ServersideQoLPluginBase<TSelf,TConfig>:BaseUnityPlugin where TSelf:ServersideQoLPluginBase<TSelf,TConfig> where TConfig:ConfigBase<TConfig>
    {
        private static readonly BepInPlugin Plugin=typeof(TSelf).GetCustomAttribute<BepInPlugin>();
        public static Logger Logger{get;}=new(Plugin.Name);
        protected ServersideQoLPluginBase(){CreateConfigSingleton(Config,Logger);RegisterProcessors(new Processor.Collection(Logger));}
        protected abstract TConfig CreateConfigSingleton(ConfigFile cfg,Logger logger);
        protected abstract void RegisterProcessors(IProcessorCollection processors);
        public static ServerVar<T> RegisterServerVar<T>(string name)=>new($"{Plugin.GUID}.{name}");
    }
    // The framework's own plug-in: initialises the processors once the server runs, then drives them every frame.
    public sealed class Framework:MonoBehaviour{private void Awake()=>Processor.InitializeAll();private void Update()=>Processor.ProcessAll();}

    public sealed record ServersideQoLZDO(ZDO ZDO){public ObjectRPC RPC=>new(ZDO);public ObjectVars Vars=>new(ZDO);}
    // Routed RPCs to the object's owner; Container holds the chest's.
    public sealed class ObjectRPC(ZDO zdo)
    {
        public ObjectRPC Container=>this;
        public void StackResponse(bool granted)=>ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(),zdo.m_uid,"RPC_StackResponse",granted);
        public void TakeAllResponse(bool granted)=>ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(),zdo.m_uid,"RPC_TakeAllResponse",granted);
    }
    public sealed class ObjectVars(ZDO zdo){public long? GetCreator()=>zdo.GetLong(ZDOVars.s_creator) is var c&&c!=0?c:null;}
    public sealed record Peer(ZNetPeer ZNetPeer);
}

namespace ServersideQoL.Utilities
{
    public sealed class ServerVar<T>(string key){public T Get(ServersideQoLZDO zdo)=>zdo.ZDO.Get<T>(key);public void Set(ServersideQoLZDO zdo,T value)=>zdo.ZDO.Set(key,value);}
    public static class Prefabs{public static readonly int PrivateChest="piece_chest_private".GetStableHashCode(),Player="Player".GetStableHashCode();}
}

namespace ServersideQoL.Processors
{
    public sealed class ProcessorAttribute(string id):Attribute;
    public sealed class DependsOnAttribute<T>:Attribute where T:Processor;
    public sealed class ProcessorPrefabInfo<T> where T:Component;
    public interface IProcessorCollection{void Add<T>() where T:Processor,new();}
    public readonly record struct ProcessResult(float Delay){public static readonly ProcessResult NeverContinue=new(float.PositiveInfinity);}

    public abstract class Processor
    {
        private static readonly Dictionary<Type,Processor> All=new(){[typeof(PlayerRegistryProcessor)]=new PlayerRegistryProcessor(),[typeof(ContainerRegistryProcessor)]=new ContainerRegistryProcessor()};
        public static T Instance<T>() where T:Processor=>(T)All[typeof(T)];
        internal sealed class Collection(Logger logger):IProcessorCollection{public void Add<T>() where T:Processor,new()=>All[typeof(T)]=new T{Logger=logger};}
        internal static void InitializeAll(){foreach(var p in All.Values)p.Initialize();}
        internal static void ProcessAll(){foreach(var p in All.Values.ToArray())p.ProcessFrame();}
        protected Logger Logger{get;private set;}
        protected HashSet<ServersideQoLZDO> PlacedObjects{get;}=new();
        protected virtual void Initialize(){}
        private protected virtual void ProcessFrame(){}
        [Flags]public enum CreatorMarkers{Data=1,OwnerOnly=2}
        // A server-owned object whose creator is the marker, kept in PlacedObjects.
        protected ServersideQoLZDO PlacePiece(Vector3 position,int prefab,float rotation,CreatorMarkers markers)
        {
            var zdo=Spawn(prefab,position,Quaternion.Euler(0,rotation,0));zdo.ZDO.Set(ZDOVars.s_creator,(long)markers);PlacedObjects.Add(zdo);return zdo;
        }
        public static ServersideQoLZDO Spawn(int prefab,Vector3 position,Quaternion rotation)=>new(ZDOMan.instance.CreateNewZDO(prefab,position,rotation));
        protected bool TryDestroyObject(ServersideQoLZDO zdo)=>PlacedObjects.Remove(zdo)&ZDOMan.instance.DestroyZDO(zdo.ZDO);
        public static void ForceSend(Peer peer,ServersideQoLZDO zdo)=>peer.ZNetPeer.Received.Add(zdo.ZDO.m_uid);
        protected static ProcessResult ScheduleReprocessing(float delay)=>new(delay);
        public static class RPC{public static void ShowMessage(long peer,MessageHud.MessageType type,string text)=>ZRoutedRpc.instance.InvokeRoutedRPC(peer,ZDOID.None,"ShowMessage",type,text);}
    }
    public abstract class Processor<TInfo>:Processor where TInfo:new()
    {
        private readonly Dictionary<ZDO,float> due=new();
        protected abstract ProcessResult Process(ServersideQoLZDO zdo,IReadOnlyList<Peer> peers,TInfo info);
        // Hands Process each object whose prefab has TInfo's component, once the delay it asked for is over.
        private protected override void ProcessFrame()
        {
            var component=typeof(TInfo).GetGenericArguments()[0];var peers=ZNet.instance.GetPeers().Select(p=>new Peer(p)).ToList();var now=Time.realtimeSinceStartup;
            foreach(var z in ZDOMan.instance.m_objectsByID.Values.ToArray())
                if(ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent(component)!=null&&due.GetValueOrDefault(z)<=now)due[z]=now+Process(new(z),peers,new TInfo()).Delay;
        }
    }

    public sealed record PlayerState(long? PlayerID,long Owner,string PlayerName,ServersideQoLZDO ZDO);
    // The players whose objects their peers own.
    public sealed class PlayerRegistryProcessor:Processor
    {
        public IEnumerable<PlayerState> PlayerStates=>from p in ZNet.instance.GetPeers() from z in ZDOMan.instance.m_objectsByID.Values
            where z.GetPrefab()==Prefabs.Player&&z.GetOwner()==p.m_uid select new PlayerState(z.GetLong(ZDOVars.s_playerID),p.m_uid,p.m_playerName,new(z));
        public PlayerState GetStateForPeerID(long peerID)=>PlayerStates.FirstOrDefault(s=>s.Owner==peerID);
    }
    public sealed class ContainerRegistryProcessor:Processor{public ContainerState GetState(ServersideQoLZDO zdo)=>new(zdo.ZDO);}
    public sealed record ContainerState(ZDO ZDO){public ContainerInventory GetInventory()=>new(ZDO);}
    // A chest's items, kept on its ZDO, in an inventory of its prefab's size.
    public sealed class ContainerInventory(ZDO zdo)
    {
        private readonly Container size=ZNetScene.instance.GetPrefab(zdo.GetPrefab()).GetComponent<Container>();
        public Inventory Inventory=>new(size.m_width,size.m_height);
        public List<ItemDrop.ItemData> Items{get;}=zdo.Get<List<ItemDrop.ItemData>>(ZDOVars.s_items)??new();
        public void Save()=>zdo.Set(ZDOVars.s_items,Items);
    }
}
