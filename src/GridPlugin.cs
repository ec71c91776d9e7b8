/*
 * Wires grid planting into the mod host. It registers GridPayments, applies this assembly's
 * Harmony patches, and on a server calls Tick every 0.1 seconds. The nested patch reads object
 * data arriving from ready peers and notes IDs the server has not seen. Once the data is applied,
 * it passes each such object that the sender both created and owns to GridPayments.Observe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;
using UnityEngine;

namespace FinallyGridPlanting
{
    [BepInPlugin("local.finally.gridplanting","Finally Grid Planting","0.1.2")]
    [BepInDependency("ArgusMagnus.ServersideQoL","2.5.1")]
    public sealed class GridPlugin : ServersideQoLPluginBase<GridPlugin,GridConfig>
    {
        protected override GridConfig CreateConfigSingleton(ConfigFile cfg,Logger logger){return new GridConfig(cfg,logger);}
        private float nextTick;
        protected override void RegisterProcessors(IProcessorCollection processors){processors.Add<GridPayments>();}
        private void Awake(){new Harmony("local.finally.gridplanting").PatchAll(typeof(GridPlugin).Assembly);}
        private void Update()
        {
            if(!GridPayments.Ready||Time.realtimeSinceStartup<nextTick||ZNet.instance==null||!ZNet.instance.IsServer())return;
            nextTick=Time.realtimeSinceStartup+0.1f;
            // A thrown exception is only logged; the next Update runs Tick again.
            try{Processor.Instance<GridPayments>().Tick();}
            catch(Exception e){Logger.LogError("Grid planting transaction retained for retry: "+e);}
        }

        [HarmonyPatch(typeof(ZDOMan),nameof(ZDOMan.RPC_ZDOData))]
        private static class PlacementObserver
        {
            private static void Prefix(ZRpc rpc,ZPackage pkg,out List<ZDOID> __state)
            {
                __state=null;
                if(!GridPayments.Ready||!GridConfig.Instance.Enabled.Value||!ZNet.instance.IsServer())return;
                if(!ZNet.instance.GetPeers().Any(p=>p.m_rpc==rpc&&p.IsReady()))return;
                try
                {
                    // Reads a copy so the package handed to the original handler keeps its read
                    // position.
                    var r=new ZPackage(pkg.GetArray());var count=r.ReadInt();
                    for(var i=0;i<count;i++)r.ReadZDOID();
                    var loaded=new ZPackage();
                    while(true)
                    {
                        var id=r.ReadZDOID();if(id.IsNone())break;
                        // Skips the rest of each record to reach the next ID. Only IDs unknown
                        // before the handler runs are kept as new.
                        r.ReadUShort();r.ReadUInt();r.ReadLong();r.ReadVector3();r.ReadPackage(ref loaded);
                        if(ZDOMan.instance.GetZDO(id)==null)(__state??=new List<ZDOID>()).Add(id);
                    }
                }catch{__state=null;}
            }
            private static void Postfix(ZRpc rpc,List<ZDOID> __state)
            {
                if(__state==null)return;
                var peer=ZNet.instance.GetPeers().FirstOrDefault(p=>p.m_rpc==rpc);if(peer==null)return;
                foreach(var id in __state){var z=ZDOMan.instance.GetZDO(id);
                    // A UserID and owner both equal to the sending peer mark the object as created
                    // by that client.
                    if(z!=null&&z.m_uid.UserID==peer.m_uid&&z.GetOwner()==peer.m_uid)Processor.Instance<GridPayments>().Observe(z,peer.m_uid);}
            }}
    }
}
