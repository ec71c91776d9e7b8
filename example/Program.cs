// The host's part: starts the stand-in Valheim server, loads the plug-in as BepInEx does, lets one
// client plant, runs frames and prints what happened.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FinallyGridPlanting;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;

ZNet.StartServer();
var plantings=new List<(string prefab,Vector3 position)>();
foreach(var arg in args.Skip(1))
{
    var parts=arg.Split('@',',');
    if(parts.Length==3&&ZNetScene.instance.GetPrefab(parts[0].GetStableHashCode())!=null&&float.TryParse(parts[1],CultureInfo.InvariantCulture,out var x)&&float.TryParse(parts[2],CultureInfo.InvariantCulture,out var z))plantings.Add((parts[0],new(x,0,z)));
    else Console.WriteLine($"Skipped {arg}: unknown prefab or not <prefab>@<x>,<z>");
}
// args[0] is the seed count; a missing or non-integer count, or no valid planting, prints the
// usage line and ends the run.
if(args.Length==0||!int.TryParse(args[0],out var seeds)||plantings.Count==0){Console.WriteLine("Usage: dotnet run --project example -- <seeds carried> <prefab>@<x>,<z> [<prefab>@<x>,<z> ...]");return;}
// The plug-in must come before the framework, because the framework's Awake initialises only the
// processors registered by then.
new GameObject("BepInEx").AddComponent<GridPlugin>();
new GameObject("ServersideQoL").AddComponent<Framework>();
var client=new ZNetPeer(4711,"Astrid");
// Each planted prefab's seed is the item its piece takes first, and the player carries the given
// count of it; two prefabs with the same seed just set it twice.
foreach(var (prefab,_) in plantings)client.Seeds[ZNetScene.instance.GetPrefab(prefab.GetStableHashCode()).GetComponent<Piece>().m_resources[0].m_resItem.gameObject.name]=seeds;
// The player stands 3 m south of the first planting, facing it.
client.Connect(plantings[0].position+new Vector3(0,0,-3),0);
foreach(var (prefab,position) in plantings){client.Plant(prefab,position);MonoBehaviour.Frame();}
// The loop runs at least one second (50 frames of 0.02 s), then keeps going while GridPayments has
// transactions open, and stops at 20 s of clock time.
var quiet=Time.realtimeSinceStartup+1;
while(Time.realtimeSinceStartup<20&&(Time.realtimeSinceStartup<quiet||Processor.Instance<GridPayments>().Transactions.Count>0))MonoBehaviour.Frame();

foreach(var message in client.Messages)Console.WriteLine($"Shown to the player: {message}");
foreach(var plant in ZDOMan.instance.m_objectsByID.Values.Where(z=>ZNetScene.instance.GetPrefab(z.GetPrefab()).GetComponent<Plant>()!=null))
{
    // Only grid plants carry a FinallyGridOriginal id; for an original it is the default None, so
    // GetZDO gives null and the line says "original".
    var (p,original)=(plant.GetPosition(),ZDOMan.instance.GetZDO(plant.Get<ZDOID>("FinallyGridOriginal")));
    Console.WriteLine(FormattableString.Invariant($"{ZNetScene.instance.GetPrefab(plant.GetPrefab()).name} at ({p.x:0.00}, {p.y:0.00}, {p.z:0.00}), creator {plant.GetLong(ZDOVars.s_creator)}, ")
        +(original==null?"original":$"plant time {(plant.GetLong(ZDOVars.s_plantTime)==original.GetLong(ZDOVars.s_plantTime)?"is":"is not")} its original's"));
}
Console.WriteLine($"Seeds left with the player: {string.Join(", ",client.Seeds.Select(s=>$"{s.Value} {s.Key}"))}");
