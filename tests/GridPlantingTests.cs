/*
 * End-to-end checks of grid planting against the stubs, with the stub clock advanced frame by
 * frame. The static constructor sets up a fresh temporary folder and captures console output. Each
 * instance then gives a new client 8 carrot seeds at (0,0,-3) facing yaw 0, so the grid's forward
 * is +z. Tests plant through the client, run frames, then check the plants, the open GridPayments
 * transactions, seeds left and messages shown. Grid gives unit cell offsets, which is the carrot
 * spacing because its grow radius is 0.5 and cells lie two radii apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FinallyGridPlanting;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;
using Xunit;

// The plug-in is loaded once, as the host does; each test makes its own world and client.
public class GridPlantingTests
{
    /// <summary>
    /// Relative to the temporary working folder, where loading the plug-in writes its config.
    /// </summary>
    private const string ConfigPath="BepInEx/config/local.finally.gridplanting.cfg";
    private static readonly StringWriter Log=new();
    private readonly ZNetPeer client=new(Random.Shared.NextInt64(1,long.MaxValue),"Tester");
    private static GridPayments Payments=>Processor.Instance<GridPayments>();
    static GridPlantingTests()
    {
        // The working folder and the console writer are set before the plug-in loads, so its
        // config file lands in the fresh folder and its ready line reaches Log.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);Console.SetOut(Log);ZNet.StartServer();
        new GameObject("BepInEx").AddComponent<GridPlugin>();new GameObject("ServersideQoL").AddComponent<Framework>();
    }
    public GridPlantingTests(){ZNet.StartServer();client.Connect(new(0,0,-3),0);client.Seeds["CarrotSeeds"]=8;}
    /// <summary>
    /// Each frame adds 0.02 s, so the default two seconds is 100 frames and Run(0.1f) is five.
    /// </summary>
    private static void Run(float seconds=2){for(var end=Time.realtimeSinceStartup+seconds;Time.realtimeSinceStartup<end;)MonoBehaviour.Frame();}
    private static ZDO[] Plants(string prefab="sapling_carrot")=>ZDOMan.instance.m_objectsByID.Values.Where(z=>z.GetPrefab()==prefab.GetStableHashCode()).ToArray();
    /// <summary>
    /// For yaw 0 the cells run from (-1,0,1), ahead on the left, to (1,0,-1), behind on the right,
    /// in the order the planner lists them.
    /// </summary>
    private static Vector3[] Grid(float yaw)=>(from row in new[]{1,0,-1} from column in new[]{-1,0,1} where row!=0||column!=0 select Quaternion.Euler(0,yaw,0)*new Vector3(column,0,row)).ToArray();

    [Fact]
    public void LoadingWritesTheConfigAndLogsReady()
    {
        Assert.Matches(@"\[GridPlanting\]\s+# Fill valid spots around newly planted ground crops.*\nEnabled = true",File.ReadAllText(ConfigPath));
        Assert.Contains("Grid planting ready",Log.ToString());
    }

    [Fact]
    public void APaidGridIsPlantedLikeItsOriginal()
    {
        // The ten seeds cover all eight free cells. After five frames the collection chest exists
        // but has not yet been paid.
        client.Seeds["CarrotSeeds"]=10;var original=ZDOMan.instance.GetZDO(client.Plant("sapling_carrot",new(0,0,0)));Run(0.1f);
        var chest=Assert.Single(Payments.Transactions).ZDO;
        // The free room across the chest's stacks is eight, one seed per cell.
        Assert.Equal(8,chest.Get<List<ItemDrop.ItemData>>(ZDOVars.s_items).Sum(i=>i.m_shared.m_maxStackSize-i.m_stack));
        Run();
        var extras=Plants().Where(z=>z!=original).ToArray();
        Assert.Equal(Grid(0),extras.Select(z=>z.GetPosition()));
        Assert.All(extras,z=>Assert.Equal((client.PlayerID,original.GetLong(ZDOVars.s_plantTime),original.GetRotation(),original.m_uid),
            (z.GetLong(ZDOVars.s_creator),z.GetLong(ZDOVars.s_plantTime),z.GetRotation(),z.Get<ZDOID>("FinallyGridOriginal"))));
        Assert.Contains("Planted 8 extra.",client.Messages);
        // 10 carried minus 8 paid leaves 2.
        Assert.Null(ZDOMan.instance.GetZDO(chest.m_uid));Assert.Empty(Payments.Transactions);Assert.Equal(2,client.Seeds["CarrotSeeds"]);
    }

    [Theory,InlineData(3),InlineData(0)]
    public void OnlyAsManyArePlantedAsSeedsPaid(int seeds)
    {
        client.Seeds["CarrotSeeds"]=seeds;client.Plant("sapling_carrot",new(0,0,0));Run();
        // With 3 seeds, the result is 3 extras plus the original, so 4 plants. With 0 seeds, only
        // the original stands, and in both cases every carried seed ends up used.
        Assert.Equal(seeds+1,Plants().Length);Assert.Empty(Payments.Transactions);Assert.Equal(0,client.Seeds["CarrotSeeds"]);
    }

    [Fact]
    public void ATargetTakenBeforePaymentIsRefunded()
    {
        client.Plant("sapling_carrot",new(0,0,0));Run(0.1f);Assert.Single(Payments.Transactions);
        // The beech sits exactly on the cell ahead, after payment started, so only 7 extras grow:
        // 8 plants in all, and 8 minus 7 leaves one seed returned.
        client.Plant("Beech_Sapling",new(0,0,1));Run();
        Assert.Equal(8,Plants().Length);Assert.Contains("Returning 1 unused seeds.",client.Messages);
        Assert.Empty(Payments.Transactions);Assert.Equal(1,client.Seeds["CarrotSeeds"]);
    }

    [Fact]
    public void DisabledInTheConfigFileNoGridStarts()
    {
        var text=File.ReadAllText(ConfigPath);
        try
        {
            // Constructing GridConfig replaces the static config Instance, so the edited file
            // takes effect at once. The finally block restores both for later tests.
            File.WriteAllText(ConfigPath,text.Replace("Enabled = true","Enabled = false"));new GridConfig(new ConfigFile(ConfigPath),null);
            client.Plant("sapling_carrot",new(0,0,0));Run(0.1f);Assert.Empty(Payments.Transactions);Run();Assert.Single(Plants());
        }
        finally{File.WriteAllText(ConfigPath,text);new GridConfig(new ConfigFile(ConfigPath),null);}
    }

    [Fact]
    public void OtherPlantingsAreLeftAlone()
    {
        var (me,other,creator,now)=(client.m_uid,client.m_uid+1,(ZDOVars.s_creator,client.PlayerID),ZNet.instance.GetTime().Ticks);
        client.Plant("Beech_Sapling",new(0,0,0));
        // Each send changes one thing: an id from another user, another owner, a plant time
        // 160,000,000 ticks (16 s) old, and no creator. The next line plants while the client is
        // not ready.
        client.Send("sapling_carrot",new(10,0,0),other,me,creator,(ZDOVars.s_plantTime,now));
        client.Send("sapling_carrot",new(20,0,0),me,other,creator,(ZDOVars.s_plantTime,now));
        client.Send("sapling_carrot",new(30,0,0),me,me,creator,(ZDOVars.s_plantTime,now-160_000_000));
        client.Send("sapling_carrot",new(40,0,0),me,me,(ZDOVars.s_plantTime,now));
        client.m_ready=false;client.Plant("sapling_carrot",new(50,0,0));client.m_ready=true;
        Run();
        // The beech plus five carrots makes six, and no seeds are taken.
        Assert.Equal(6,Plants().Length+Plants("Beech_Sapling").Length);Assert.Equal(8,client.Seeds["CarrotSeeds"]);
    }

    [Fact]
    public void ASecondPlantingWaitsForTheFirstCollection()
    {
        client.Seeds["CarrotSeeds"]=16;client.Plant("sapling_carrot",new(0,0,0));client.Plant("sapling_carrot",new(10,0,0));
        // Across 100 frames, at most one transaction is open at a time.
        for(var i=0;i<100;i++){MonoBehaviour.Frame();Assert.True(Payments.Transactions.Count<=1);}
        // The two originals plus 16 extras make 18.
        Assert.Equal(18,Plants().Length);
    }

    [Theory,InlineData(2),InlineData(8)]
    public void OccupiedCellsAreLeftOut(int occupied)
    {
        foreach(var cell in Grid(0).Take(occupied))client.Plant("Beech_Sapling",cell);
        client.Plant("sapling_carrot",new(0,0,0));Run();
        // Occupied cells are the first in Grid order, so the remaining extras follow the original
        // in order, and the seeds left equal the occupied count.
        Assert.Equal(Grid(0).Skip(occupied).Prepend(new(0,0,0)),Plants().Select(z=>z.GetPosition()));Assert.Equal(occupied,client.Seeds["CarrotSeeds"]);
    }

    /// <summary>
    /// From (-3,-3) the plant lies at heading 45° (Atan2(3,3)), which wins over yaw 0. At 0.005 m
    /// the player stands practically on the plant, so the expected 45° comes from the yaw.
    /// </summary>
    [Theory,InlineData(-3,-3,0),InlineData(0.005f,0,45)]
    public void TheGridFollowsTheHeadingOrElseThePlayersYaw(float x,float z,float yaw)
    {
        var player=new ZNetPeer(client.PlayerID+1,"Heading");player.Connect(new(x,0,z),yaw);player.Seeds["CarrotSeeds"]=8;player.Plant("sapling_carrot",new(0,0,0));Run();
        var extras=Plants().Skip(1).ToArray();
        Assert.All(extras,p=>Assert.Equal(45,p.GetRotation().eulerAngles.y,3));
        Assert.All(Grid(45),cell=>Assert.Contains(extras,p=>(p.GetPosition()-cell).sqrMagnitude<1e-6f));
    }

    [Theory,InlineData(0),InlineData(9)]
    public void StartCollectionRefusesNoneOrMoreThanEight(int targets)=>Assert.Throws<ArgumentException>(()=>Payments.StartCollection(null,null,new Vector3[targets],null));
}
