/*
 * Grows a newly planted ground crop into a grid of up to nine plants and charges one seed for each
 * extra plant. Payment goes through a private chest placed at y -1000. Observe queues fresh crops.
 * Tick retries each queued crop until its planter is online and has no other open collection. It
 * then creates a helper chest filled so that exactly one seed unit of room is left per extra spot.
 * Advance hands that chest to the player's client and waits for ownership to return. Settle then
 * counts the payment, plants that many still-valid spots and returns any surplus through a
 * take-all helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;
using UnityEngine;

namespace FinallyGridPlanting
{
    [Processor("c184c3d7-e780-4446-9403-678f40d01ed0")]
    [DependsOn<ContainerRegistryProcessor>]
    public sealed partial class GridPayments:Processor<ProcessorPrefabInfo<Container>>
    {
        /// <summary>
        /// Prefab names are matched case-sensitively, so the capital K in sapling_Kale must stay as
        /// written.
        /// </summary>
        private static readonly HashSet<string> Crops=new(StringComparer.Ordinal){
            "sapling_barley","sapling_carrot","sapling_flax","sapling_jotunpuffs","sapling_Kale","sapling_magecap",
            "sapling_oat","sapling_onion","sapling_poteitr","sapling_seedcarrot","sapling_seedkale","sapling_seedonion",
            "sapling_seedturnip","sapling_turnip"};
        public static bool IsCrop(string prefab)=>Crops.Contains(prefab);

        /// <summary>
        /// Per-helper state lives in server variables on the helper chest itself. Phase is 1 while
        /// collecting payment and 2 while returning a refund. Player holds the planter's player ID,
        /// and Seed holds the stable hash of the seed prefab name.
        /// </summary>
        private static readonly ServerVar<int> Phase=GridPlugin.RegisterServerVar<int>("Phase");
        private static readonly ServerVar<long> Player=GridPlugin.RegisterServerVar<long>("Player");
        private static readonly ServerVar<int> Seed=GridPlugin.RegisterServerVar<int>("Seed");
        /// <summary>
        /// Prefill is the number of seeds put in a collection chest up front. Crop, Original,
        /// Targets, Rotation and PlantTime are copied from the first plant, so Settle can recreate
        /// it without the pending queue.
        /// </summary>
        private static readonly ServerVar<int> Prefill=GridPlugin.RegisterServerVar<int>("Prefill");
        private static readonly ServerVar<int> Crop=GridPlugin.RegisterServerVar<int>("Crop");
        private static readonly ServerVar<ZDOID> Original=GridPlugin.RegisterServerVar<ZDOID>("Original");
        private static readonly ServerVar<Vector3[]> Targets=GridPlugin.RegisterServerVar<Vector3[]>("Targets");
        private static readonly ServerVar<Quaternion> Rotation=GridPlugin.RegisterServerVar<Quaternion>("Rotation");
        private static readonly ServerVar<long> PlantTime=GridPlugin.RegisterServerVar<long>("PlantTime");
        /// <summary>
        /// Counts the extra plants already spawned. It is saved after each one, so a repeated
        /// Settle resumes where it stopped instead of replanting earlier targets.
        /// </summary>
        private static readonly ServerVar<int> Completed=GridPlugin.RegisterServerVar<int>("Completed");
        /// <summary>
        /// Crops seen by Observe that are not yet collections, with the planter's peer ID and any
        /// heading captured on arrival. This queue is held only in memory.
        /// </summary>
        private readonly Queue<(ZDOID original,long owner,Quaternion? heading)> pending=new();
        /// <summary>
        /// In-memory handoff state for one helper. Owner is the peer it was sent to, and Sent is
        /// the time of the last send or open request. Started is set once ownership is given away,
        /// and FenceSent once the stack or take-all response has gone out.
        /// </summary>
        private sealed class Flight{public long Owner;public float Sent;public bool Started,FenceSent;}
        /// <summary>
        /// Removing an entry makes the next Advance start the handoff over from the beginning.
        /// </summary>
        private readonly Dictionary<ServersideQoLZDO,Flight> flights=new();
        public static bool Ready{get;private set;}
        public IReadOnlyCollection<ServersideQoLZDO> Transactions=>PlacedObjects;
        /// <summary>
        /// GridPlugin.Update and the placement patch do nothing until this sets Ready.
        /// </summary>
        protected override void Initialize(){Ready=true;Logger.LogInfo("Grid planting ready: 14 ground-crop/seed variants only. Trees, vines, grass and existing plants are unchanged.");}
        /// <summary>
        /// Keeps this processor's own helper chests under reprocessing every 0.2 seconds; any other
        /// container is dropped for good.
        /// </summary>
        protected override ProcessResult Process(ServersideQoLZDO zdo,IReadOnlyList<Peer> peers,ProcessorPrefabInfo<Container> info)
            =>PlacedObjects.Contains(zdo)?ScheduleReprocessing(0.2f):ProcessResult.NeverContinue;

        public void Observe(ZDO plant,long owner)
        {
            if(!GridConfig.Instance.Enabled.Value||!IsCrop(ZNetScene.instance.GetPrefab(plant.GetPrefab())?.name??""))return;
            // Plant time is in 100 ns ticks. The window therefore accepts crops stamped up to 5
            // seconds ahead of server time or 15 seconds behind it. Objects without a creator are
            // skipped.
            var age=ZNet.instance.GetTime().Ticks-plant.GetLong(ZDOVars.s_plantTime);
            if(age<-50_000_000||age>150_000_000||plant.GetLong(ZDOVars.s_creator)==0)return;
            var state=Processor.Instance<PlayerRegistryProcessor>().GetStateForPeerID(owner);
            // The heading is captured now, while the player is near where they planted from. It
            // stays null if the player is not yet registered, and Tick computes it later.
            Quaternion? heading=state==null?null:PlacementRotation(state.ZDO.ZDO.GetPosition(),state.ZDO.ZDO.GetRotation(),plant.GetPosition());
            pending.Enqueue((plant.m_uid,owner,heading));
        }
        public static Quaternion PlacementRotation(Vector3 playerPosition,Quaternion playerRotation,Vector3 placement)
        {
            // Only the horizontal direction from player to plant counts. Under 0.01 units apart
            // the player's own yaw is used instead.
            var forward=placement-playerPosition;forward.y=0f;
            return forward.sqrMagnitude>1e-4f?Quaternion.LookRotation(forward,Vector3.up):Quaternion.Euler(0,playerRotation.eulerAngles.y,0);
        }
        public void Tick()
        {
            // Loops over the count taken at the start, so crops re-enqueued during this pass wait
            // for the next Tick rather than cycling endlessly.
            foreach(var _ in Enumerable.Range(0,pending.Count))
            {
                var (original,owner,heading)=pending.Dequeue();var z=ZDOMan.instance.GetZDO(original);
                var state=Processor.Instance<PlayerRegistryProcessor>().GetStateForPeerID(owner);
                if(z==null)continue;
                // While the planter is not registered, the crop keeps retrying until 15 seconds
                // past its plant time, then it is dropped.
                if(state==null){if(ZNet.instance.GetTime().Ticks-z.GetLong(ZDOVars.s_plantTime)<150_000_000)pending.Enqueue((original,owner,heading));continue;}
                // Only a crop whose creator is the player behind the sending peer is charged.
                if(z.GetLong(ZDOVars.s_creator)!=state.PlayerID.Value)continue;
                // A player pays into one chest at a time: a crop waits while a phase-1 helper for
                // that player exists.
                if(PlacedObjects.Any(h=>Player.Get(h)==state.PlayerID.Value&&Phase.Get(h)==1))
                {
                    pending.Enqueue((original,owner,heading));continue;
                }
                var rotation=heading??PlacementRotation(state.ZDO.ZDO.GetPosition(),state.ZDO.ZDO.GetRotation(),z.GetPosition());
                // If TryPlan returns false the crop is dropped and nothing is charged.
                if(TryPlan(z,out var positions,out var seed,rotation))StartCollection(z,state,positions,seed,rotation);
            }
            // Iterates over a copy because settling can destroy a helper and place a refund
            // helper.
            foreach(var helper in PlacedObjects.ToArray())Advance(helper);
        }

        public ServersideQoLZDO StartCollection(ZDO original,PlayerState player,Vector3[] positions,ItemDrop seed,Quaternion? heading=null)
        {
            // Eight is the 3x3 grid minus the original plant, and it matches Helper's check on
            // free room.
            if(positions.Length<1||positions.Length>8)throw new ArgumentException("One to eight extra positions required");
            var chest=ZNetScene.instance.GetPrefab(Prefabs.PrivateChest).GetComponent<Container>();
            // Example: with a seed max stack of 50 and an 8-slot chest, capacity is 400. Three
            // positions give a prefill of 397, leaving room for exactly three seeds.
            var prefill=seed.m_itemData.m_shared.m_maxStackSize*chest.m_width*chest.m_height-positions.Length;
            var helper=Helper(original.GetPosition(),seed.gameObject,prefill,player.PlayerID.Value,1);
            Prefill.Set(helper,prefill);
            Crop.Set(helper,original.GetPrefab());Original.Set(helper,original.m_uid);Targets.Set(helper,positions);Rotation.Set(helper,heading??original.GetRotation());PlantTime.Set(helper,original.GetLong(ZDOVars.s_plantTime));
            return helper;
        }

        private ServersideQoLZDO Helper(Vector3 position,GameObject seed,int amount,long player,int phase)
        {
            var helper=PlacePiece(new(position.x,-1000,position.z),Prefabs.PrivateChest,0,Processor.CreatorMarkers.Data|Processor.CreatorMarkers.OwnerOnly);
            // Marking default items as added leaves only the seeds written below in the chest.
            helper.ZDO.Set(ZDOVars.s_addedDefaultItems,true);Phase.Set(helper,phase);Player.Set(helper,player);Seed.Set(helper,seed.name.GetStableHashCode());
            var inventory=Processor.Instance<ContainerRegistryProcessor>().GetState(helper).GetInventory();
            var max=seed.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            var capacity=inventory.Inventory.GetWidth()*inventory.Inventory.GetHeight();
            // In phase 1 the free room must equal the number of targets. In phase 2 no room is
            // reserved, and stacks simply fill up.
            var remainder=phase==1?max*capacity-amount:0;
            if(phase==1&&(remainder<1||remainder>8))throw new ArgumentException("Invalid seed collection capacity");
            // Trace for phase 1 with max 50, 8 slots and 397 seeds: slot 0 gets 47 and slots 1 to
            // 7 get 50 each, which ends at 0. A phase-2 refund of 5 puts all 5 in slot 0.
            for(var i=0;amount>0&&i<capacity;i++)
            {
                var item=seed.GetComponent<ItemDrop>().m_itemData.Clone();item.m_dropPrefab=seed;
                item.m_stack=phase==1&&i==0?max-remainder:Math.Min(max,amount);
                item.m_gridPos=new(i%inventory.Inventory.GetWidth(),i/inventory.Inventory.GetWidth());
                inventory.Items.Add(item);amount-=item.m_stack;
            }
            // Reached when the seeds do not fit, for example a refund larger than the whole chest.
            if(amount!=0)throw new InvalidOperationException("Seed payment exceeds collector capacity");
            inventory.Save();return helper;
        }

        public void Advance(ServersideQoLZDO helper)
        {
            if(!PlacedObjects.Contains(helper))return;
            var player=Processor.Instance<PlayerRegistryProcessor>().PlayerStates.FirstOrDefault(p=>p.PlayerID.Value==Player.Get(helper));
            // Without a registered player or a ready peer with the matching ID, the helper waits
            // untouched.
            var peer=player==null?null:ZNet.instance.GetPeers().FirstOrDefault(p=>p.m_uid==player.Owner&&p.IsReady());if(player==null||peer==null)return;
            if(!flights.TryGetValue(helper,out var flight))flights[helper]=flight=new();
            if(flight.Started&&flight.FenceSent&&helper.ZDO.GetOwner()==ZDOMan.GetSessionID()){Settle(helper,player);return;}
            // Runs on the first pass, or when the player now has a different peer. It moves the
            // chest under the player's current x and z, gives that peer ownership, pushes the
            // object at once and clears FenceSent.
            if(!flight.Started||flight.Owner!=player.Owner)
            {
                helper.ZDO.SetPosition(new(player.ZDO.ZDO.GetPosition().x,-1000,player.ZDO.ZDO.GetPosition().z));
                helper.ZDO.SetOwner(player.Owner);
                Processor.ForceSend(new(peer),helper);
                flight.Owner=player.Owner;flight.Sent=Time.realtimeSinceStartup;flight.Started=true;flight.FenceSent=false;return;
            }
            // Waits 0.3 seconds after the send before sending the response and the open request,
            // which passes the chest's creator as the player ID.
            if(!flight.FenceSent&&Time.realtimeSinceStartup-flight.Sent>=.3f)
            {
                if(Phase.Get(helper)==1)helper.RPC.Container.StackResponse(true);else helper.RPC.Container.TakeAllResponse(true);
                ZRoutedRpc.instance.InvokeRoutedRPC(player.Owner,helper.ZDO.m_uid,"RPC_RequestOpen",helper.Vars.GetCreator().Value);
                flight.FenceSent=true;flight.Sent=Time.realtimeSinceStartup;return;
            }
            // Until ownership returns to this session, the open request is repeated every 5
            // seconds.
            if(flight.FenceSent&&Time.realtimeSinceStartup-flight.Sent>5)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(player.Owner,helper.ZDO.m_uid,"RPC_RequestOpen",helper.Vars.GetCreator().Value);
                flight.Sent=Time.realtimeSinceStartup;
            }
        }

        public void Settle(ServersideQoLZDO helper,PlayerState player)
        {
            if(!PlacedObjects.Contains(helper)||helper.ZDO.GetOwner()!=ZDOMan.GetSessionID())return;
            // Sums every stack whose drop prefab name hashes to the stored seed, whatever slot it
            // sits in.
            var total=Processor.Instance<ContainerRegistryProcessor>().GetState(helper).GetInventory().Items
                .Where(i=>i.m_dropPrefab.name.GetStableHashCode()==Seed.Get(helper)).Sum(i=>i.m_stack);
            // For a refund, an empty chest means the seeds were taken and the helper is destroyed.
            // If seeds are left, the flight is dropped so Advance sends the chest again.
            if(Phase.Get(helper)==2){if(total==0)Finish(helper);else flights.Remove(helper);return;}
            // Example: prefill 397 plus 2 stacked seeds gives a total of 399, so canPay is 2. It
            // is clamped at 0 if seeds were taken out.
            var canPay=Math.Max(0,total-Prefill.Get(helper));
            // Reverify at payment, not merely plan time: keep completed targets, drop any that are no longer valid.
            var original=ZDOMan.instance.GetZDO(Original.Get(helper));Vector3[] valid=Array.Empty<Vector3>();
            // If the original plant is gone, valid stays empty. Every uncompleted target is then
            // dropped and that payment is refunded.
            if(original!=null)TryPlan(original,out valid,out _,Rotation.Get(helper));
            var completed=Completed.Get(helper);var targets=Targets.Get(helper)??throw new InvalidOperationException("Missing saved grid targets");
            // Saved order is kept, and a target matches a replanned spot within 0.01 units.
            targets=targets.Take(completed).Concat(targets.Skip(completed).Where(pos=>valid.Any(v=>(v-pos).sqrMagnitude<1e-4f))).ToArray();
            Targets.Set(helper,targets);
            // Plants at most canPay and at most the remaining targets. For example, canPay 3 with
            // 2 valid targets plants 2.
            for(var i=completed;i<Math.Min(canPay,targets.Length);i++)
            {
                var child=Processor.Spawn(Crop.Get(helper),targets[i],Rotation.Get(helper));
                // Each child gets the planter as creator, the original's plant time and the
                // original's ID under FinallyGridOriginal.
                child.ZDO.Set(ZDOVars.s_creator,Player.Get(helper));
                child.ZDO.Set(ZDOVars.s_plantTime,PlantTime.Get(helper));
                child.ZDO.Set("FinallyGridOriginal",Original.Get(helper));
                Completed.Set(helper,++completed);
            }
            if(completed>0)
            {
                Logger.LogInfo($"Planted {completed} extra crops for {player.PlayerName}; consumed {completed} extra {ObjectDB.instance.GetItemPrefab(Seed.Get(helper)).name}");
                RPC.ShowMessage(player.Owner,MessageHud.MessageType.TopLeft,$"Planted {completed} extra.");
            }
            // Example: 3 paid and 2 planted returns 1 seed through a phase-2 helper at the
            // player's position.
            var refund=Math.Max(0,canPay-completed);
            if(refund>0)
            {
                Helper(player.ZDO.ZDO.GetPosition(),ObjectDB.instance.GetItemPrefab(Seed.Get(helper)),refund,Player.Get(helper),2);
                RPC.ShowMessage(player.Owner,MessageHud.MessageType.TopLeft,$"Returning {refund} unused seeds.");
            }
            // The collection helper is destroyed whether or not anything was planted.
            Finish(helper);
        }
        private void Finish(ServersideQoLZDO helper)
        {
            flights.Remove(helper);
            TryDestroyObject(helper);
        }
    }
}
